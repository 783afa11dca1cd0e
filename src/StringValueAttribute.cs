/*
 * Carries one text label, set through the constructor and read back by GetString.
 */
using System;

namespace selsanex.TFSConnector
{
    internal class StringValueAttribute : Attribute
    {
        public string StringValue { get; private set; }

        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }
}
