// Stand-in for the maker's framework (Rendario.Applications.Perseus.HolderManager): reads the values of a holder
// definition from the plain XML form the README describes. A quantity is written "<number> <unit>", units m, mm,
// um, nm for lengths and deg, rad for angles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using Length = Rendario.Types.Length;

namespace Rendario.Applications.Perseus.HolderManager
{
    public static class DefinitionUtils
    {
        private static readonly Dictionary<string, LengthUnit> LengthUnits = new Dictionary<string, LengthUnit>
        {
            { "m", LengthUnit.Meters }, { "mm", LengthUnit.Millimeters }, { "um", LengthUnit.Micrometers }, { "nm", LengthUnit.Nanometers }
        };

        private static readonly Dictionary<string, AngleUnit> AngleUnits = new Dictionary<string, AngleUnit>
        {
            { "deg", AngleUnit.Degrees }, { "rad", AngleUnit.Radians }
        };

        public static string ReadName(XmlNode node)
        {
            return Read(node, "Name", "Missing name.", "Invalid name.", false, null, text => text);
        }

        public static Guid ReadGuid(XmlNode node, string elementName = "Guid")
        {
            return Read(node, elementName, "Missing " + elementName + ".", "Invalid " + elementName + ".", false, Guid.Empty, Guid.Parse);
        }

        public static bool ReadBool(XmlNode node, string elementName, bool optional, bool defaultValue)
        {
            return Read(node, elementName, "Missing " + elementName + ".", "Invalid " + elementName + ".", optional, defaultValue, bool.Parse);
        }

        public static Angle ReadAngle(XmlNode node, string elementName, string missingMessage, string invalidMessage, bool optional, Angle defaultValue)
        {
            return Read(node, elementName, missingMessage, invalidMessage, optional, defaultValue,
                text => ParseQuantity(text, AngleUnits, (value, unit) => new Angle(value, unit)));
        }

        public static Length ReadLength(XmlNode node, string elementName, string missingMessage, string invalidMessage)
        {
            return Read(node, elementName, missingMessage, invalidMessage, false, null,
                text => ParseQuantity(text, LengthUnits, (value, unit) => new Length(value, unit)));
        }

        public static double ReadDouble(XmlNode node)
        {
            return double.Parse(node.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static Version ReadVersion(XmlNode node, string elementName, string missingMessage, string invalidMessage)
        {
            return Read(node, elementName, missingMessage, invalidMessage, false, null, Version.Parse);
        }

        /// <summary>
        /// Reads a position from the elements X, Y, Z (lengths) and the optional Rotation, TiltA and TiltB (angles).
        /// </summary>
        public static Position? ReadPosition(XmlNode node, string errorMessage, bool required, Position? defaultValue)
        {
            if (node == null)
            {
                if (required)
                {
                    throw new Exception(errorMessage);
                }
                return defaultValue;
            }
            return new Position(
                ReadLength(node, "X", errorMessage, errorMessage).ToBase(),
                ReadLength(node, "Y", errorMessage, errorMessage).ToBase(),
                ReadLength(node, "Z", errorMessage, errorMessage).ToBase(),
                ReadAngle(node, "Rotation", errorMessage, errorMessage, true, new Angle(0, AngleUnit.Degrees)).ToBase(),
                ReadAngle(node, "TiltA", errorMessage, errorMessage, true, null)?.ToBase(),
                ReadAngle(node, "TiltB", errorMessage, errorMessage, true, null)?.ToBase());
        }

        private static T Read<T>(XmlNode node, string elementName, string missingMessage, string invalidMessage, bool optional, T defaultValue, Func<string, T> parse)
        {
            XmlNode element = node.SelectSingleNode(elementName);
            if (element == null)
            {
                if (optional)
                {
                    return defaultValue;
                }
                throw new Exception(missingMessage);
            }
            try
            {
                return parse(element.InnerText.Trim());
            }
            catch (Exception)
            {
                throw new Exception(invalidMessage);
            }
        }

        private static T ParseQuantity<T, TUnit>(string text, Dictionary<string, TUnit> units, Func<double, TUnit, T> create)
        {
            string[] parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                throw new FormatException();
            }
            return create(double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture), units[parts[1]]);
        }
    }
}
