namespace GARRETRA.UV.Utility
{
    /// <summary>
    /// A numeric data value: a present number, or a missing value shown as its text (such as "." or ".A").
    /// </summary>
    public class GARRETRANumeric
    {
        public GARRETRANumeric(double value)
        {
            Value = value;
        }

        public GARRETRANumeric(string missing)
        {
            Value = double.NaN;
            Missing = missing;
        }

        public double Value { get; private set; }

        public string Missing { get; private set; }

        public bool IsMissing()
        {
            return Missing != null;
        }

        public override string ToString()
        {
            return IsMissing() ? Missing : Value.ToString();
        }
    }
}
