// Stand-in for the maker's framework (Rendario.Applications.Perseus.Base.Types): quantities in base units
// (meters, radians) that keep their values through DataContract serialization.
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    [DataContract]
    public struct Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        [DataMember]
        public double Meters { get; private set; }
    }

    [DataContract]
    public struct Angle
    {
        public Angle(double radians)
        {
            Radians = radians;
        }

        [DataMember]
        public double Radians { get; private set; }
    }

    [DataContract]
    public struct Position
    {
        public Position(Length x, Length y, Length z, Angle rotation, Angle? tiltA, Angle? tiltB)
        {
            X = x;
            Y = y;
            Z = z;
            Rotation = rotation;
            TiltA = tiltA;
            TiltB = tiltB;
        }

        [DataMember]
        public Length X { get; private set; }

        [DataMember]
        public Length Y { get; private set; }

        [DataMember]
        public Length Z { get; private set; }

        [DataMember]
        public Angle Rotation { get; private set; }

        [DataMember]
        public Angle? TiltA { get; private set; }

        [DataMember]
        public Angle? TiltB { get; private set; }
    }

    [DataContract]
    public struct SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        [DataMember]
        public Length Width { get; private set; }

        [DataMember]
        public Length Height { get; private set; }
    }

    [DataContract]
    public struct FovRectangle
    {
    }
}

namespace Rendario.Applications.Perseus.Base.Types.Conversions
{
    using Rendario.Types;

    public static class QuantityConversions
    {
        public static Base.Types.Length ToBase(this Length length)
        {
            switch (length.Unit)
            {
                case LengthUnit.Millimeters:
                    return new Base.Types.Length(length.Value * 1e-3);
                case LengthUnit.Micrometers:
                    return new Base.Types.Length(length.Value * 1e-6);
                case LengthUnit.Nanometers:
                    return new Base.Types.Length(length.Value * 1e-9);
                default:
                    return new Base.Types.Length(length.Value);
            }
        }

        public static Base.Types.Angle ToBase(this Angle angle)
        {
            return new Base.Types.Angle(angle.Unit == AngleUnit.Degrees ? angle.Value * Math.PI / 180.0 : angle.Value);
        }
    }
}
