// Stand-in for GH_IO's archive: typed values kept by name, with an XML form for definition files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
    /// <summary>
    /// This stub stores only strings, booleans, 32-bit integers and singles, while GH_IO's writer
    /// and reader also handle types such as doubles and GUIDs, as well as nested chunks.
    /// </summary>
    public interface GH_IWriter
    {
        void SetString(string name, string value);
        void SetBoolean(string name, bool value);
        void SetInt32(string name, int value);
        void SetSingle(string name, float value);
    }

    public interface GH_IReader
    {
        bool TryGetString(string name, ref string value);
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetInt32(string name, ref int value);
        bool TryGetSingle(string name, ref float value);
    }

    public sealed class GH_LooseChunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public GH_LooseChunk(string name) { Name = name; }

        public string Name { get; }

        public void SetString(string name, string value) => _items[name] = value;
        public void SetBoolean(string name, bool value) => _items[name] = value;
        public void SetInt32(string name, int value) => _items[name] = value;
        public void SetSingle(string name, float value) => _items[name] = value;
        public bool TryGetString(string name, ref string value) => TryGet(name, ref value);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, ref value);
        public bool TryGetSingle(string name, ref float value) => TryGet(name, ref value);

        /// <summary>Each value is written with its type, so it reads back as the same type.</summary>
        public string Serialize_Xml() =>
            new XElement("chunk", new XAttribute("name", Name), _items.Select(item => new XElement("item",
                new XAttribute("name", item.Key), new XAttribute("type", item.Value.GetType().Name),
                Convert.ToString(item.Value, CultureInfo.InvariantCulture)))).ToString();

        public void Deserialize_Xml(string xml)
        {
            foreach (XElement item in XElement.Parse(xml).Elements("item"))
                _items[(string)item.Attribute("name")] = Convert.ChangeType(item.Value, Type.GetType("System." + (string)item.Attribute("type"), true), CultureInfo.InvariantCulture);
        }

        private bool TryGet<T>(string name, ref T value)
        {
            if (!_items.TryGetValue(name, out object stored) || !(stored is T typed)) return false;
            value = typed;
            return true;
        }
    }
}
