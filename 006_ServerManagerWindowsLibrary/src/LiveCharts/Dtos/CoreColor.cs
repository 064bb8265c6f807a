namespace ServerManagerWindowsLibrary.LiveCharts.Dtos
{
    /// <summary>
    /// A colour independent of the drawing library.
    /// </summary>
    public struct CoreColor
    {
        public CoreColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}
