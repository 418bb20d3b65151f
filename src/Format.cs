namespace MisaTia
{
    /// <summary>
    /// Human-readable size text. The figure is binary
    /// megabytes (divide by 1,048,576) with a decimal suffix:
    /// 160,580,410 bytes reads "153.14 MB", not "160.58 MB".
    /// </summary>
    internal static class Format
    {
        public static string Size(long bytes)
        {
            double megabytes = bytes / 1024.0 / 1024.0;
            // The switch is at 1000 MB, not 1024, so 1,048,576,000 bytes already reads "0.98 GB".
            return megabytes >= 1000
                ? string.Format("{0:F2} GB", megabytes / 1024.0)
                : string.Format("{0:F2} MB", megabytes);
        }
    }
}
