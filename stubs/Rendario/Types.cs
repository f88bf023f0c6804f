// Stand-in for the maker's framework (Rendario.Types): quantities in the units a definition gives them.
using System;

namespace Rendario.Types
{
    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    public enum LengthUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }

    public class Angle
    {
        public Angle(double value, AngleUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public AngleUnit Unit { get; }
    }

    public class Length
    {
        public Length(double value, LengthUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public LengthUnit Unit { get; }
    }

    public static class Decimal
    {
        private const double Delta = 1e-9;

        public static bool DoubleEqualsWithDelta(double first, double second)
        {
            return Math.Abs(first - second) < Delta;
        }
    }
}
