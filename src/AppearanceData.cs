/*
 * Converts a character's body properties to and from a single XML element, storing age, weight and
 * build as extra attributes beside the element produced by BodyProperties. Writing parses that
 * element and adds the three numbers in round-trip form. Reading checks the key, lets
 * BodyProperties rebuild the static part, then range-checks the numbers. TryReadBody turns
 * malformed input into a false result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TaleWorlds.Core;

namespace DRADATO.CharacterStudio
{
    internal static class AppearanceData
    {
        internal static XElement WriteBody(BodyProperties body)
        {
            XElement element = XElement.Parse(body.ToString());
            // The "R" format with invariant culture lets Number parse each value back to the same
            // float under any locale.
            element.SetAttributeValue(
                "age",
                body.Age.ToString("R", CultureInfo.InvariantCulture));
            element.SetAttributeValue(
                "weight",
                body.Weight.ToString("R", CultureInfo.InvariantCulture));
            element.SetAttributeValue(
                "build",
                body.Build.ToString("R", CultureInfo.InvariantCulture));
            return element;
        }

        /// <summary>
        /// Formatting is disabled so the result is a single line.
        /// </summary>
        internal static string SerializeBody(BodyProperties body)
        {
            return WriteBody(body)
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Throws FormatException for a null or misnamed element, a bad key, or out-of-range
        /// numbers; TryReadBody turns these into false.
        /// </summary>
        internal static BodyProperties ReadBody(XElement element)
        {
            if (element == null ||
                element.Name != "BodyProperties")
            {
                throw new FormatException(
                    "No valid BodyProperties entry was found.");
            }

            string key = (string)element.Attribute("key");
            // The key must be exactly 128 characters of 0-9, a-f or A-F, so a 127-character or
            // non-hex key fails here before FromString sees it.
            if (key == null || key.Length != 128 ||
                key.Any(delegate(char character)
                {
                    return (character < '0' || character > '9') &&
                        (character < 'a' || character > 'f') &&
                        (character < 'A' || character > 'F');
                }))
            {
                throw new FormatException(
                    "The appearance key must contain exactly 128 hexadecimal characters.");
            }

            BodyProperties template;
            // Only the static part of this parsed template is kept; its dynamic values are
            // replaced below.
            if (!BodyProperties.FromString(
                element.ToString(SaveOptions.DisableFormatting),
                out template))
            {
                throw new FormatException(
                    "The BodyProperties entry is invalid.");
            }

            // A missing attribute takes the fallback, e.g. no age gives 20, but every present
            // value must lie in 0 to maximum, so age 0 is accepted.
            float age = Number(element, "age", 20f, 128f);
            float weight = Number(element, "weight", 0f, 1f);
            float build = Number(element, "build", 0f, 1f);

            DynamicBodyProperties dynamicProperties =
                new DynamicBodyProperties(age, weight, build);

            return new BodyProperties(
                dynamicProperties,
                template.StaticProperties);
        }

        /// <summary>
        /// Returns the fallback only when the attribute is absent; a present but unparsable value
        /// throws rather than falling back.
        /// </summary>
        private static float Number(
            XElement element,
            string name,
            float fallback,
            float maximum)
        {
            string text = (string)element.Attribute(name);
            if (text == null)
            {
                return fallback;
            }

            float value;
            // TryParse succeeds for text like "1e5", so the range test is what rejects it: weight
            // "1.5" exceeds 1 and throws.
            if (!float.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value) ||
                float.IsNaN(value) ||
                float.IsInfinity(value) ||
                value < 0f ||
                value > maximum)
            {
                throw new FormatException(
                    "Appearance " + name +
                    " must be a finite number between 0 and " +
                    maximum.ToString(CultureInfo.InvariantCulture) +
                    ".");
            }

            return value;
        }

        internal static bool TryReadBody(string xml, out BodyProperties body)
        {
            body = default(BodyProperties);
            // The same 128 * 1024 character cap is set on the reader below.
            if (string.IsNullOrWhiteSpace(xml) || xml.Length > 128 * 1024)
            {
                return false;
            }

            try
            {
                // Prohibiting DTDs makes any DOCTYPE raise XmlException, which the filter below
                // turns into false.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 128 * 1024
                };

                using (XmlReader reader = XmlReader.Create(
                           new StringReader(xml),
                           settings))
                {
                    body = ReadBody(XElement.Load(reader));
                }

                return true;
            }
            catch (Exception exception)
                when (exception is XmlException ||
                      exception is FormatException ||
                      exception is ArgumentException ||
                      exception is OverflowException)
            {
                // Other exception types are not caught and still propagate to the caller.
                return false;
            }
        }
    }
}
