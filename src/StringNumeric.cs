/*
 * Splits a line at its first digit into a trimmed text part and a numeric part, turning semicolons
 * and closing braces into spaces.
 */
namespace selsanex.TFSConnector
{
    public class StringNumeric
    {
        public string TextString { get; set; }
        public string NumericString { get; set; }

        public static StringNumeric GetStringNumeric(string line)
        {
            var isn = new StringNumeric {TextString = line.TrimStart(' ').TrimEnd(' ')};
            int index = line.IndexOfAny("0123456789".ToCharArray());
            if (index == -1 )
            {
                // With no digit, TextString is the whole trimmed line and NumericString stays
                // null.
                return isn;
            }
            isn.TextString = line.Substring(0, index).Replace(';', ' ').Replace('}', ' ').TrimStart(' ').TrimEnd(' ');
            // The replacements keep the length, so index still fits; for "Code 20;" the digit is
            // at 5, giving TextString "Code" and an untrimmed NumericString "20 ".
            isn.NumericString = line.Replace(';', ' ').Replace('}', ' ').Substring(index, line.Length - index);
            return isn;
        }
    }

}
