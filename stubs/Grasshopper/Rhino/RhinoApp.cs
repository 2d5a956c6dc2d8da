// Stand-in for what RhinoCommon and Rhino give a plug-in: the UI thread, and an Eto platform that
// has only a clipboard, handed on to the Windows Forms clipboard.
using System;
using System.Windows.Forms;
using Eto.Drawing;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Runs the delegate on the host's UI thread where it has one, else at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Form host = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (host != null && host.InvokeRequired) host.BeginInvoke(method, args);
            else method.DynamicInvoke(args);
        }
    }
}

namespace Rhino.UI
{
    public sealed class EtoPlatform : Eto.Platform
    {
        public EtoPlatform() => Add<Eto.Forms.Clipboard.IHandler>(() => new ClipboardHandler());

        public override string ID => "Rhino";

        private sealed class ClipboardHandler : Eto.Forms.Clipboard.IHandler
        {
            public string Text
            {
                get => Clipboard.ContainsText() ? Clipboard.GetText() : null;
                set => Clipboard.SetText(value);
            }
            public bool ContainsText => Clipboard.ContainsText();
            public void Clear() => Clipboard.Clear();

            public string ID { get; set; }
            public Eto.Widget Widget { get; set; }
            public IntPtr NativeHandle => IntPtr.Zero;
            public void Initialize() { }
            public void HandleEvent(string id, bool defaultEvent = false) { }
            public void UnhandleEvent(string id) { }
            public string[] Types => ContainsText ? new[] { "text/plain" } : new string[0];
            public bool ContainsHtml => false;
            public bool ContainsImage => false;
            public bool ContainsUris => false;
            /// <summary>
            /// Setting HTML, an image, URIs or typed data throws in this stub, and every typed
            /// getter gives null. Eto's desktop clipboards store and read these formats.
            /// </summary>
            public string Html { get => null; set => throw new NotSupportedException(); }
            public Image Image { get => null; set => throw new NotSupportedException(); }
            public Uri[] Uris { get => null; set => throw new NotSupportedException(); }
            public bool Contains(string type) => false;
            public void SetString(string value, string type) => throw new NotSupportedException();
            public string GetString(string type) => null;
            public void SetData(byte[] value, string type) => throw new NotSupportedException();
            public byte[] GetData(string type) => null;
            public void SetObject(object value, string type) => throw new NotSupportedException();
            public T GetObject<T>(string type) => default;
            public object GetObject(string type) => null;
            public object GetObject(string type, Type objectType) => null;
            public bool TrySetObject(object value, string type) => false;
            public bool TryGetObject(string type, Type objectType, out object value) { value = null; return false; }
        }
    }
}
