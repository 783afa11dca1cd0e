/*
 * Extension method that finds, by reflection, the enum field named like the value and returns the
 * text of its StringValueAttribute.
 */
using System;
using System.Reflection;

namespace selsanex.TFSConnector
{
    public static class EnumOverides
    {
        /// <summary>
        /// Gives null when the member carries no label.
        /// </summary>
        public static string GetString(this Enum value)
        {
            var type = value.GetType();

            // Get fieldinfo for this type
            var fieldInfo = type.GetField(value.ToString());

            // Get the stringvalue attributes
            var attribs = fieldInfo.GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];

            // Return the first if there was a match.
            return attribs != null ? (attribs.Length > 0 ? attribs[0].StringValue : null) : null;
        }

    }
}
