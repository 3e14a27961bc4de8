// Stand-in for the Tekla Structures host program (see README): Tekla.Structures.Geometry3d vector maths.
using System;

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X, Y, Z;
        public Point() { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point(Point point) : this(point.X, point.Y, point.Z) { }
    }

    public class Vector : Point
    {
        public Vector() { }
        public Vector(double x, double y, double z) : base(x, y, z) { }
        public Vector(Point point) : base(point) { }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>The unit vector of the same direction (the zero vector stays zero).</summary>
        public Vector GetNormal()
        {
            var length = GetLength();
            return length == 0 ? new Vector(0, 0, 0) : new Vector(X / length, Y / length, Z / length);
        }

        public Vector Cross(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }

    public class CoordinateSystem
    {
        public Point Origin { get; set; }
        public Vector AxisX { get; set; }
        public Vector AxisY { get; set; }
        public CoordinateSystem() : this(new Point(0, 0, 0), new Vector(1, 0, 0), new Vector(0, 1, 0)) { }
        public CoordinateSystem(Point origin, Vector axisX, Vector axisY) { Origin = origin; AxisX = axisX; AxisY = axisY; }
    }
}
