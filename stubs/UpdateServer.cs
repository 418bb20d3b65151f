// Stands in for the game's update server, and for its publisher, in the tests: an HttpMessageHandler over a folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MisaTia
{
    /// <summary>One game file as the publisher is given it.</summary>
    internal sealed class GameFile
    {
        public GameFile(string path, string content, bool gzip = false, bool keepLocal = false)
        {
            Path = path;
            Content = Encoding.UTF8.GetBytes(content);
            Gzip = gzip;
            KeepLocal = keepLocal;
        }

        public string Path { get; }
        public byte[] Content { get; }
        public bool Gzip { get; }
        public bool KeepLocal { get; }
    }

    /// <summary>
    /// Serves its folder as the update server does, and publishes versions into it
    /// as the publisher does, signed with a key of its own.
    /// </summary>
    internal sealed class UpdateServer : HttpMessageHandler
    {
        private static readonly RSA Key = RSA.Create();

        private readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();

        public UpdateServer(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }

        /// <summary>The public half of the signing key, for <see cref="PatchManifest.PublishingKey"/>.</summary>
        public static string PublicKey
        {
            get { lock (Key) return Key.ToXmlString(false); }
        }

        /// <summary>Each request answered: its path, and " N-" when it asked for a range.</summary>
        public string[] Requests => requests.ToArray();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = Uri.UnescapeDataString(request.RequestUri.AbsolutePath.TrimStart('/'));
            // Only the start of the first range is read: an end value and any further ranges are
            // ignored, so a ranged reply always runs to the end of the file. A standard HTTP
            // server honours the end, and a suffix range such as "-500", which has no start, gets
            // the whole file with 200 here.
            long? from = request.Headers.Range?.Ranges.First().From;
            requests.Enqueue(path + (from.HasValue ? " " + from + "-" : ""));

            string local = System.IO.Path.Combine(Folder, path);
            if (!File.Exists(local))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });

            byte[] bytes = File.ReadAllBytes(local);
            int start = (int)(from ?? 0);
            var response = new HttpResponseMessage(from.HasValue ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(bytes, start, bytes.Length - start),
                RequestMessage = request
            };
            if (from.HasValue)
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(start, bytes.Length - 1, bytes.Length);
            return Task.FromResult(response);
        }

        /// <summary>
        /// Writes each blob to files/, the files under <paramref name="bundleMax"/> bytes
        /// to bundles/&lt;version&gt;.tar, then manifest.json and its signature.
        /// </summary>
        public void Publish(string version, long bundleMax, params GameFile[] files)
        {
            var manifest = new PatchManifest
            {
                Format = PatchManifest.SupportedFormat,
                Version = version,
                Files = new List<PatchFile>(),
                Bundle = new PatchBundle { Url = "bundles/" + version + ".tar", MaxFileSize = bundleMax }
            };
            var bundled = new Dictionary<string, byte[]>();

            foreach (GameFile file in files)
            {
                byte[] blob = file.Gzip ? Compress(file.Content) : file.Content;
                var entry = new PatchFile
                {
                    Path = file.Path,
                    Size = file.Content.Length,
                    Hash = Sha256(file.Content),
                    Gzip = file.Gzip,
                    BlobSize = blob.Length,
                    KeepLocal = file.KeepLocal
                };
                manifest.Files.Add(entry);
                Write(entry.BlobUrl, blob);
                if (entry.Size < bundleMax)
                    bundled[System.IO.Path.GetFileName(entry.BlobUrl)] = blob;
            }

            Write(manifest.Bundle.Url, Tar(bundled));
            byte[] json = Json.Write(manifest);
            Write(PatcherSettings.ManifestFile, json);
            lock (Key)
                Write(PatcherSettings.SignatureFile, Encoding.ASCII.GetBytes(Convert.ToBase64String(
                    Key.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
        }

        private void Write(string relative, byte[] bytes)
        {
            string local = System.IO.Path.Combine(Folder, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(local));
            File.WriteAllBytes(local, bytes);
        }

        private static byte[] Compress(byte[] content)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(content, 0, content.Length);
                return output.ToArray();
            }
        }

        private static string Sha256(byte[] content)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(content).Select(b => b.ToString("x2")));
        }

        /// <summary>A ustar archive: a 512-byte header per entry, the data padded to 512, two empty blocks.</summary>
        private static byte[] Tar(Dictionary<string, byte[]> entries)
        {
            using (var tar = new MemoryStream())
            {
                foreach (var entry in entries)
                {
                    var header = new byte[512];
                    Encoding.ASCII.GetBytes(entry.Key).CopyTo(header, 0);
                    Encoding.ASCII.GetBytes("0000644").CopyTo(header, 100);
                    Encoding.ASCII.GetBytes(Convert.ToString(entry.Value.Length, 8).PadLeft(11, '0')).CopyTo(header, 124);
                    Encoding.ASCII.GetBytes("00000000000").CopyTo(header, 136);
                    Encoding.ASCII.GetBytes("        0").CopyTo(header, 148);   // the checksum counts itself as spaces; '0', a file
                    Encoding.ASCII.GetBytes("ustar\000").CopyTo(header, 257);
                    Encoding.ASCII.GetBytes(Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0') + "\0").CopyTo(header, 148);

                    tar.Write(header, 0, header.Length);
                    tar.Write(entry.Value, 0, entry.Value.Length);
                    int padding = (512 - entry.Value.Length % 512) % 512;
                    tar.Write(new byte[padding], 0, padding);
                }
                tar.Write(new byte[1024], 0, 1024);
                return tar.ToArray();
            }
        }
    }
}
