/*
 * Main loads the plug-in from BetterGhPanel.gha beside the executable, puts its one component into
 * a new document, and fills the component's first input from the tree file named by the first
 * argument. A definition path in the second argument is read into the component when that file
 * exists, and written back from the component when the form closes. Solving starts once the form
 * is shown, and each solution's end prints the first output to the console.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace PanelHost
{
    /// <summary>
    /// Plays Grasshopper's part: loads the plug-in, feeds TREE.txt to the component's input, shows it
    /// on a canvas, prints its output after every solution, and reads and writes DEFINITION.xml.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Eto.Platform.Initialize(new Rhino.UI.EtoPlatform());
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BetterGhPanel.gha"));
            // Single throws unless the plug-in holds exactly one GH_AssemblyInfo subclass; the
            // same holds for the GH_Component subclass below.
            GH_AssemblyInfo info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetTypes().Single(type => type.IsSubclassOf(typeof(GH_AssemblyInfo))));
            Console.WriteLine(info.Name + " " + info.AssemblyVersion + " " + info.Id + "\n" + info.Description);
            GH_Component component = (GH_Component)Activator.CreateInstance(plugin.GetTypes().Single(type => type.IsSubclassOf(typeof(GH_Component))));

            GH_Document document = new GH_Document();
            document.AddObject(component);
            component.Attributes.Pivot = new PointF(20, 20);
            // Without a tree file the input's volatile data is set to null.
            component.Params.Input[0].VolatileData = args.Length > 0 ? ReadTree(args[0]) : null;
            string definition = args.Length > 1 ? args[1] : null;
            // A path whose file does not exist yet is still kept, so the state is written there on
            // close.
            if (definition != null && File.Exists(definition))
            {
                GH_LooseChunk saved = new GH_LooseChunk("Definition");
                saved.Deserialize_Xml(File.ReadAllText(definition));
                component.Read(saved);
                document.ChangeContext(GH_DocumentContext.Open);
            }

            GH_Canvas canvas = new GH_Canvas { Dock = DockStyle.Fill, Document = document };
            Instances.ActiveCanvas = canvas;
            Form form = new Form { ClientSize = new Size(520, 460) };
            form.Controls.Add(canvas);
            void ShowTitle() => form.Text = info.Name + " " + info.AssemblyVersion + (document.IsModified ? " *" : "");
            ShowTitle();
            document.ModifiedChanged += (sender, e) => ShowTitle();
            document.SolutionEnd += (sender, e) => PrintTree(component.Params.Output[0].VolatileData);
            // Solving waits until the form is shown, after the canvas and the SolutionEnd handler
            // are in place.
            form.Shown += (sender, e) => document.NewSolution(false);
            form.FormClosing += (sender, e) =>
            {
                if (definition == null) return;
                GH_LooseChunk state = new GH_LooseChunk("Definition");
                component.Write(state);
                File.WriteAllText(definition, state.Serialize_Xml());
            };
            Application.Run(form);
        }

        /// <summary>One item a line, "{0;1} value"; lines starting with # are skipped.</summary>
        private static GH_Structure<IGH_Goo> ReadTree(string file)
        {
            GH_Structure<IGH_Goo> tree = new GH_Structure<IGH_Goo>();
            // Lines are trimmed first, so indented comment lines and blank lines are skipped as
            // well.
            foreach (string line in File.ReadAllLines(file).Select(text => text.Trim()).Where(text => text.Length > 0 && !text.StartsWith("#")))
            {
                Match match = Regex.Match(line, @"^\{([\d;\s]*)\}\s*(.*)$");
                if (!match.Success) throw new FormatException("Not a '{path} value' line: " + line);
                // The path text is split on semicolons and each part is trimmed, so '{0; 1}' gives
                // path 0,1; an empty path '{}' gives one empty part, which int.Parse rejects with
                // a FormatException.
                int[] path = match.Groups[1].Value.Split(';').Select(index => int.Parse(index.Trim(), CultureInfo.InvariantCulture)).ToArray();
                tree.Append(ReadValue(match.Groups[2].Value), new GH_Path(path));
            }
            return tree;
        }

        /// <summary>
        /// The order of the tries decides the type: '5' becomes an Integer, '5.5' a Number, 'true'
        /// or 'False' a Boolean, '(1,2,3)' a Point, '&lt;1,2,3&gt;' a Vector, '&lt;null&gt;' a null
        /// item, and any other text a String.
        /// </summary>
        private static IGH_Goo ReadValue(string text)
        {
            if (text == "<null>") return null;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer)) return new GH_Integer(integer);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return new GH_Number(number);
            if (bool.TryParse(text, out bool boolean)) return new GH_Boolean(boolean);
            // The first and last characters are dropped and the rest is split on commas; a part
            // that does not parse becomes NaN, so '(a,2,3)' still gives a point, while '(1,2)' has
            // two parts and ends up as a String.
            double[] xyz = text.Length > 2 ? text.Substring(1, text.Length - 2).Split(',').Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : double.NaN).ToArray() : null;
            if (xyz?.Length == 3 && text[0] == '(' && text.EndsWith(")")) return new GH_Point(new Point3d(xyz[0], xyz[1], xyz[2]));
            if (xyz?.Length == 3 && text[0] == '<' && text.EndsWith(">")) return new GH_Vector(new Vector3d(xyz[0], xyz[1], xyz[2]));
            return new GH_String(text);
        }

        private static void PrintTree(GH_Structure<IGH_Goo> tree)
        {
            for (int branch = 0; branch < tree.PathCount; branch++)
                foreach (IGH_Goo item in tree.Branches[branch])
                    Console.WriteLine(tree.Paths[branch] + " " + (item?.ToString() ?? "<null>"));
            // Flushing makes each solution's output appear at once when the console is redirected.
            Console.Out.Flush();
        }
    }
}
