// Stand-in for Revit's API, written from the add-in's calls: plain vector and curve math
// (lengths in feet, as Revit's internal units).
namespace Autodesk.Revit.DB;

public partial class XYZ
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public XYZ() { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisY { get; } = new(0, 1, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);

    public XYZ Add(XYZ o) => new(X + o.X, Y + o.Y, Z + o.Z);
    public XYZ Subtract(XYZ o) => new(X - o.X, Y - o.Y, Z - o.Z);
    public XYZ Multiply(double f) => new(X * f, Y * f, Z * f);
    public XYZ Divide(double f) => new(X / f, Y / f, Z / f);
    public XYZ Negate() => new(-X, -Y, -Z);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double DistanceTo(XYZ o) => Subtract(o).GetLength();
    public bool IsZeroLength() => GetLength() < 1e-9;
    public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
    public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
    public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
    public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
    public static XYZ operator /(XYZ a, double f) => a.Divide(f);
    public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
}

public partial class Color
{
    public byte Red { get; set; }
    public byte Green { get; set; }
    public byte Blue { get; set; }
    public Color() { }
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    /// <summary>
    /// IsValid is fixed at true here, so every color counts as valid; in Revit, an invalid color
    /// such as Color.InvalidColorValue reports false.
    /// </summary>
    public bool IsValid => true;
}

public abstract partial class GeometryObject { }

/// <summary>A bound curve; only straight lines exist here.</summary>
public abstract partial class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    public abstract double Length { get; }
    public abstract Curve CreateTransformed(Transform transform);
    public Curve Clone() => (Curve)MemberwiseClone();
    public abstract IList<XYZ> Tessellate();
    /// <summary>Closest point on the curve and its distance (stand-in helper).</summary>
    internal abstract (XYZ point, double distance) Closest(XYZ point);
}

public partial class Line : Curve
{
    internal XYZ p0, p1;
    private Line() { }
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        // This rejects only endpoints closer than 1e-6 ft, a far smaller limit than Revit's
        // short-curve tolerance (about 1/32 inch), so lines Revit refuses as too short are
        // accepted here.
        if (endpoint1.DistanceTo(endpoint2) < 1e-6)
            throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
        return new Line { p0 = endpoint1, p1 = endpoint2 };
    }
    public XYZ Origin => p0;
    public XYZ Direction => (p1 - p0).Normalize();
    /// <summary>
    /// Any index other than 0 gives the second endpoint here, while Revit throws for an index that
    /// is not 0 or 1.
    /// </summary>
    public override XYZ GetEndPoint(int index) => index == 0 ? p0 : p1;
    public override double Length => p0.DistanceTo(p1);
    public override Curve CreateTransformed(Transform t) => new Line { p0 = t.OfPoint(p0), p1 = t.OfPoint(p1) };
    public override IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
    internal override (XYZ point, double distance) Closest(XYZ point)
    {
        var t = Math.Max(0, Math.Min(Length, (point - p0).DotProduct(Direction)));
        var q = p0 + Direction * t;
        return (q, q.DistanceTo(point));
    }
}

public partial class Transform
{
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new();
    internal static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
    {
        var k = axis.Normalize();
        XYZ Rot(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
        var t = new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
        t.Origin = origin - t.OfVector(origin);
        return t;
    }
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
}

public partial class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
}

public partial class Outline
{
    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
}
