/*
 * Wraps one character value; the explicit string conversion returns its text, or null when the
 * wrapper itself is null.
 */
namespace GARRETRA.UV.Utility
{
    /// <summary>
    /// A character data value.
    /// </summary>
    public class GARRETRACharacter
    {
        public GARRETRACharacter(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public static explicit operator string(GARRETRACharacter data)
        {
            return data == null ? null : data.Value;
        }
    }
}
