using System;

namespace MisaTia
{
    /// <summary>
    /// Compiled-in patcher configuration. The trust anchor lives here, in the
    /// binary, rather than in a file beside it: a file could be swapped
    /// together with its key, a constant cannot.
    /// </summary>
    internal static class PatcherSettings
    {
        public const string BaseUrl          = "https://patch.gameupdates.example/";
        public const string ManifestFile     = "manifest.json";
        public const string SignatureFile    = "manifest.sig";
        /// <summary>
        /// Slideshow appends "listing.json" and each image name straight after BaseUrl plus this
        /// folder, so both must keep their trailing slash.
        /// </summary>
        public const string SlideshowFolder  = "slideshow/";

        public const string GameExecutable   = "bin_garlevik.exe";
        /// <summary>
        /// Windows process names carry no ".exe", so this must stay equal to GameExecutable without
        /// its extension.
        /// </summary>
        public const string GameProcessName  = "bin_garlevik";
        public const string ConfigExecutable = "garlevik_config.exe";
        public const string WebsiteUrl       = "https://www.gameupdates.example/";
        public const string DiscordUrl       = "https://discord.com/";

        /// <summary>Patcher state folder.</summary>
        public const string StateFolder      = ".garlevik_patcher";
        /// <summary>Empty marker that switches off the patcher's self-update.</summary>
        public const string DevMarkerFile    = ".garlevik_dev";
        /// <summary>Log of patcher failures.</summary>
        public const string LogFile          = "error_log.txt";

        /// <summary>Concurrent transfers for regular downloads.</summary>
        public const int MaxParallelDownloads = 4;
        /// <summary>Concurrent transfers for the small-file group.</summary>
        public const int SmallFileParallelDownloads = 8;
        /// <summary>
        /// A payload at or under this size joins the bundle, an empty file included.
        /// </summary>
        public const long SmallFileBytes = 1024 * 1024;
        /// <summary>
        /// Small files are bundled into one request only when several share it;
        /// a lone one stays a solo GET until this many are queued.
        /// </summary>
        public const int BundleMinFiles = 48;

        /// <summary>Delivery attempts per file before patching aborts.</summary>
        public const int MaxAttempts = 5;

        /// <summary>
        /// No payload activity for this long fails the current attempt instead
        /// of waiting forever.
        /// </summary>
        public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Caps the manifest request at 30 s.</summary>
        public static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>RSA public key (always safe to ship) for verifying manifest signatures.</summary>
        public const string ManifestPublicKey = @"<RSAKeyValue><Modulus>2lUoh/3/pacquZEjd5N7VtBGywj59K9Tk+QNC4x/tUBC9BReeZZ6uNBzBu7bL3+bWvX6khhNdF0f6XUnH6kQH6tBI2gJMIXDbh0fDdImATiraxW5iHOnNHsASvKgXykIWfF4OGwXcp87SVETFZ7HPJNx6jG6bwn9WPypV/mzUyFaJuvq3nfKf5ZcqyJDv5aZuOIfBdQ5aalaJ5/mgwJo1d0tzHGn2/V9U5ZGOW6xoaZfL39BwLIevjjbWcCnBCX7d89SOaQ0nmCsOIyqxpPoNNO7XBdz25m+wmG00dpSXg6N6GOGZJg8d4lQHoNRQ55QRXPm1TogQCkaTb3UMmRqHN5A26HWeR846fbsUe4nBxRh4DHrsYWq2xm9ja7uYZTLRiMLOG/ym8pSnXR5o3g/yD8RqZg70b6esXteYNJnuEaZbLniAr4s4p/jr5ONXf19vKfgOkLXxkzRgEepcZt0Tnuau1ZTBnHr7grxhFjQ55fYyfozp9qcfxeQ2VOCOZ3p</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
