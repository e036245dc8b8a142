using System;
using System.Globalization;
using System.Runtime.InteropServices;
using GARRETRA.UV.IMVA.Formats;
using GARRETRA.UV.Utility;

namespace GARRETRA.UV.Example
{
    /// <summary>
    /// Prints each value through the formatter, one line each: Example.exe name,width,decimals value...
    /// A number becomes a numeric value, text that starts with "." a missing one, anything else a
    /// character value.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string format = args[0];
            for (int i = 1; i < args.Length; i++)
            {
                object value;
                double number;
                if (double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    value = new GARRETRANumeric(number);
                else if (args[i].StartsWith("."))
                    value = new GARRETRANumeric(args[i]);
                else
                    value = new GARRETRACharacter(args[i]);
                try
                {
                    Console.WriteLine(string.Format(GARRETRAFormatter.GetGARRETRAFormatter(), "{0:" + format + "}", value));
                }
                catch (ExternalException ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
