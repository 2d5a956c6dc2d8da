// Stand-in for Grasshopper's data types: the type names and validity that Grasshopper reports.
using System.Globalization;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) { Value = value; }
        /// <summary>
        /// Value is read-only in this stub; in Grasshopper it can also be set.
        /// </summary>
        public T Value { get; }
        public virtual bool IsValid => true;
        public abstract string TypeName { get; }
        public override string ToString() => Value?.ToString();
    }

    public sealed class GH_Number : GH_Goo<double>
    {
        public GH_Number(double value) : base(value) { }
        public override bool IsValid => RhinoMath.IsValidDouble(Value);
        public override string TypeName => "Number";
        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);
    }

    public sealed class GH_Integer : GH_Goo<int>
    {
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class GH_String : GH_Goo<string>
    {
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
    }

    public sealed class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
    }

    public sealed class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Point";
    }

    public sealed class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector(Vector3d value) : base(value) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Vector";
    }
}
