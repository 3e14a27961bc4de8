namespace Orientation
{
    /// <summary>A point of an assembly orientation, as written to the orientation XML/JSON data</summary>
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point() { }

        public Point(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>A direction of an assembly orientation, as written to the orientation XML/JSON data</summary>
    public class Vector : Point
    {
        public Vector() { }

        public Vector(double x, double y, double z) : base(x, y, z) { }
    }
}
