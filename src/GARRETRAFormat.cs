namespace GARRETRA.UV.Utility
{
    /// <summary>
    /// A format by name, width and decimals; a width of zero means the format's default width.
    /// </summary>
    public class GARRETRAFormat
    {
        public GARRETRAFormat(string name, int width, int decimals)
        {
            Name = name;
            Width = width;
            Decimals = decimals;
        }

        public string Name { get; private set; }

        public int Width { get; private set; }

        public int Decimals { get; private set; }
    }
}
