// Stand-in for the Revit API (RevitAPI.dll): points, vectors, curves and boxes that really compute.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);

        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();

        public XYZ Normalize()
        {
            double len = GetLength();
            return len < 1e-12 ? Zero : this / len;
        }

        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }

        /// <summary>Point at a parameter along the curve; normalized: 0 is the start and 1 the end.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        /// <summary>The nearest point of the curve to the point, with its (not normalized) parameter.</summary>
        public abstract IntersectionResult Project(XYZ point);
    }

    public class IntersectionResult
    {
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;

        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only end points within 1e-9 of each other are refused here. Revit refuses any line
            // shorter than its short-curve tolerance.
            if (endpoint1.IsAlmostEqualTo(endpoint2))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points are too close to make a line.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Direction => (_end - _start).Normalize();
        public override double Length => _start.DistanceTo(_end);
        /// <summary>
        /// Any index other than 0 gives the end point here. Revit throws for an index other than 0
        /// or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Length;
            return _start + (_end - _start) * t;
        }

        public override IntersectionResult Project(XYZ point)
        {
            double t = Math.Max(0, Math.Min(Length, (point - _start).DotProduct(Direction)));
            XYZ nearest = Evaluate(t, false);
            return new IntersectionResult { Parameter = t, Distance = nearest.DistanceTo(point) };
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }
}
