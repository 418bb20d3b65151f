/*
 * Turns a downloaded patch list into checked objects: Load verifies an RSA SHA-256 PKCS#1
 * signature over the exact raw bytes before it deserializes them and runs Validate. Validate
 * rejects the whole manifest for a wrong format, an empty file list, a bad file entry or a
 * duplicate path, but quietly drops a malformed bundle. PatchFile derives store and disk locations
 * from the validated path and hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MisaTia
{
    /// <summary>
    /// A published patch: the version, the game files that make it up, and an optional bundle to fetch them from.
    /// </summary>
    [DataContract]
    internal sealed class PatchManifest
    {
        /// <summary>
        /// The one format this reader understands. The reader refuses anything not built for it.
        /// </summary>
        public const int SupportedFormat = 1;

        /// <summary>
        /// A missing format key leaves this at 0, which Validate rejects like any value other than
        /// SupportedFormat.
        /// </summary>
        [DataMember(Name = "format")] public int Format { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        /// <summary>
        /// Optional entry checked by the same path, hash and size rules as Files, but left out of
        /// the duplicate check.
        /// </summary>
        [DataMember(Name = "patcher")] public PatchFile Patcher { get; set; }
        [DataMember(Name = "files")] public List<PatchFile> Files { get; set; }
        [DataMember(Name = "bundle")] public PatchBundle Bundle { get; set; }

        internal static string PublishingKey = PatcherSettings.ManifestPublicKey;

        /// <exception cref="ManifestSignatureException">The bytes are not signed by the publishing key.</exception>
        /// <exception cref="InvalidDataException">The signature is good but the document is not one this reader understands.</exception>
        public static PatchManifest Load(byte[] manifestBytes, string signatureText)
        {
            // Checking before parsing means bytes without a valid signature never reach the
            // deserializer.
            if (!VerifySignature(manifestBytes, signatureText))
                throw new ManifestSignatureException();

            PatchManifest manifest;
            using (MemoryStream s = new MemoryStream(manifestBytes))
                manifest = (PatchManifest)new DataContractJsonSerializer(typeof(PatchManifest)).ReadObject(s);

            manifest.Validate();
            return manifest;
        }

        private static bool VerifySignature(byte[] data, string signatureText)
        {
            byte[] signature;
            try
            {
                // A null signature is treated as empty and surrounding whitespace such as a
                // trailing newline is trimmed; malformed Base64 becomes a plain failed check
                // rather than an escaping FormatException.
                signature = Convert.FromBase64String((signatureText ?? "").Trim());
            }
            catch (FormatException)
            {
                return false;
            }

            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(PublishingKey);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private void Validate()
        {
            if (Format != SupportedFormat)
                throw new InvalidDataException("Unsupported manifest format " + Format + ". Please download the latest patcher.");
            if (Files == null || Files.Count == 0)
                throw new InvalidDataException("The manifest lists no files.");

            // Case-insensitive, so "Data/A.bin" and "data/a.bin", which name one file on a
            // case-insensitive file system, count as duplicates.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (PatchFile file in Files)
            {
                file.Validate();
                if (!seen.Add(file.Path))
                    throw new InvalidDataException("Duplicate manifest entry: " + file.Path);
            }

            if (Patcher != null)
                Patcher.Validate();

            // A bad bundle is discarded instead of failing the load, so callers must handle a null
            // Bundle; "bundles/v2.tar" with max 1048576 is kept, while "bundles/sub/v2.tar" or max
            // 0 clears it.
            if (Bundle != null && (Bundle.Url == null || !BundleUrlPattern.IsMatch(Bundle.Url) || Bundle.MaxFileSize <= 0))
                Bundle = null;
        }

        internal static bool IsValidHash(string hash)
        {
            return hash != null && HashPattern.IsMatch(hash);
        }

        private static readonly Regex HashPattern = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        private static readonly Regex BundleUrlPattern = new Regex(@"^bundles/[A-Za-z0-9_.-]+\.tar$", RegexOptions.CultureInvariant);
    }

    [DataContract]
    internal sealed class PatchFile
    {
        [DataMember(Name = "p")] public string Path { get; set; }
        [DataMember(Name = "s")] public long Size { get; set; }
        [DataMember(Name = "h")] public string Hash { get; set; }
        [DataMember(Name = "z")] public bool Gzip { get; set; }
        [DataMember(Name = "zs")] public long BlobSize { get; set; }
        [DataMember(Name = "k")] public bool KeepLocal { get; set; }

        /// <summary>Where the store holds this file. One level of directories so the listing stays short.</summary>
        public string BlobUrl { get { return "files/" + Hash.Substring(0, 2) + "/" + Hash + (Gzip ? ".gz" : ""); } }

        /// <summary>
        /// Because Validate refuses leading slashes, colons and backslashes, the relative path
        /// stays under root; "data/a.bin" under "C:\Game" gives "C:\Game\data\a.bin" on Windows.
        /// </summary>
        public string LocalPath(string root) { return System.IO.Path.Combine(root, Path.Replace('/', System.IO.Path.DirectorySeparatorChar)); }

        internal void Validate()
        {
            if (!IsSafeRelativePath(Path))
                throw new InvalidDataException("Unsafe path in manifest: " + Path);
            if (!PatchManifest.IsValidHash(Hash))
                throw new InvalidDataException("Bad hash in manifest for " + Path);
            // An uncompressed blob is the file itself, so BlobSize must equal Size; an absent "zs"
            // reads as 0, so s 100 with z false and no zs is rejected.
            if (Size < 0 || BlobSize < 0 || (!Gzip && BlobSize != Size))
                throw new InvalidDataException("Bad size in manifest for " + Path);
        }

        private static bool IsSafeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            if (path.Length > 240 || path.StartsWith("/") || path.Contains(@"\") || path.Contains(":"))
                return false;

            if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                return false;

            foreach (string segment in path.Split('/'))
            {
                // Rejects empty segments from "a//b" or a trailing slash, "." and "..", and names
                // ending in a dot or space, which Windows trims so they could alias another file.
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" "))
                    return false;
            }

            return true;
        }
    }

    [DataContract]
    internal sealed class PatchBundle
    {
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "max")] public long MaxFileSize { get; set; }
    }

    /// <summary>
    /// Lets callers tell a bad signature from the InvalidDataException raised for a well-signed but
    /// unusable manifest.
    /// </summary>
    internal sealed class ManifestSignatureException : Exception
    {
        public ManifestSignatureException() : base("The update list from the server failed its signature check.") { }
    }
}
