// Stand-in for the maker's shared library (MelsaRa.Shared.Lib.UI): text for a number of bytes.
using System;
using System.Globalization;

namespace MelsaRa.Shared.Lib.UI.Converter
{
    public static class Converter
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>"1.5 MB"-style text; binary counts 1024 bytes to the kilobyte, else 1000.</summary>
        public static string ConvertBytes(long bytes, int decimals, bool binary)
        {
            double step = binary ? 1024 : 1000;
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= step && unit < Units.Length - 1)
            {
                value /= step;
                unit++;
            }
            return Math.Round(value, unit == 0 ? 0 : decimals).ToString(CultureInfo.CurrentCulture) + " " + Units[unit];
        }
    }
}
