using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MisaTia.Tests
{
    /// <summary>Patch runs as the window starts them, against the stand-in update server.</summary>
    public sealed class PatchEngineTests : IDisposable
    {
        private readonly string game = NewFolder();
        private readonly UpdateServer server = new UpdateServer(NewFolder());

        public PatchEngineTests()
        {
            PatchManifest.PublishingKey = UpdateServer.PublicKey;
        }

        public void Dispose()
        {
            Directory.Delete(game, true);
            Directory.Delete(server.Folder, true);
        }

        internal static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "misatia-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private Task<PatchResult> Run(bool fullCheck = false)
        {
            var engine = new PatchEngine(new HttpClient(server), AppOptions.Parse(new[] { "--dir", game }));
            return engine.RunAsync(fullCheck, CancellationToken.None);
        }

        private string Read(string path) => File.ReadAllText(Path.Combine(game, path));

        private string[] BlobRequests => server.Requests.Where(r => r.StartsWith("files/")).ToArray();

        private static GameFile[] SmallFiles(int count)
        {
            return Enumerable.Range(0, count).Select(i => new GameFile("data/small" + i + ".txt", "small file " + i)).ToArray();
        }

        private static void AssertInstalled(string folder, params GameFile[] files)
        {
            foreach (GameFile file in files)
                Assert.Equal(file.Content, File.ReadAllBytes(Path.Combine(folder, file.Path)));
        }

        [Fact]
        public async Task FirstInstallTakesSmallFilesFromTheBundleAndLargeOnesAlone()
        {
            var big = new GameFile("big.pak", new string('g', 20000), gzip: true);
            var plain = new GameFile("bin/plain.dll", new string('p', 5000));
            GameFile[] files = SmallFiles(48).Concat(new[] { big, plain }).ToArray();
            server.Publish("1.0", 4096, files);

            PatchResult result = await Run();

            Assert.True(result.Success, result.Message);
            AssertInstalled(game, files);
            Assert.Contains("bundles/1.0.tar", server.Requests);
            Assert.Equal(2, BlobRequests.Length);
            Assert.Single(BlobRequests, r => r.EndsWith(".gz"));

            int before = server.Requests.Length;
            Assert.True((await Run()).Success);
            Assert.DoesNotContain(server.Requests.Skip(before), r => r.StartsWith("files/") || r.StartsWith("bundles/"));
        }

        [Fact]
        public async Task UpdateReplacesChangedFilesRemovesDroppedOnesAndLeavesThePlayers()
        {
            server.Publish("1", 4096, new GameFile("a.txt", "old"), new GameFile("b.txt", "dropped"),
                           new GameFile("save.cfg", "default", keepLocal: true));
            Assert.True((await Run()).Success);
            File.WriteAllText(Path.Combine(game, "save.cfg"), "player's");
            File.WriteAllText(Path.Combine(game, "notes.txt"), "mine");

            server.Publish("2", 4096, new GameFile("a.txt", "new"), new GameFile("save.cfg", "new default", keepLocal: true));
            PatchResult result = await Run();

            Assert.True(result.Success, result.Message);
            Assert.Equal("new", Read("a.txt"));
            Assert.False(File.Exists(Path.Combine(game, "b.txt")));
            Assert.Equal("player's", Read("save.cfg"));
            Assert.Equal("mine", Read("notes.txt"));
        }

        [Fact]
        public async Task OnlyAFullCheckRepairsAFileCorruptedWithItsSizeAndTimeKept()
        {
            server.Publish("1", 4096, new GameFile("a.txt", "published"));
            Assert.True((await Run()).Success);
            // A whole-second time, which every file system keeps to the tick.
            string path = Path.Combine(game, "a.txt");
            var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, written);
            Assert.True((await Run()).Success);
            File.WriteAllText(path, "corrupted");
            File.SetLastWriteTimeUtc(path, written);

            Assert.True((await Run()).Success);
            Assert.Equal("corrupted", Read("a.txt"));

            Assert.True((await Run(fullCheck: true)).Success);
            Assert.Equal("published", Read("a.txt"));
        }

        [Fact]
        public async Task ResumesAPartialDownloadWithARangeRequest()
        {
            var file = new GameFile("big.dat", string.Concat(Enumerable.Range(0, 2000).Select(i => i + ",")));
            server.Publish("1", 4096, file);
            string blob = Directory.GetFiles(Path.Combine(server.Folder, "files"), "*", SearchOption.AllDirectories).Single();
            string tmp = Directory.CreateDirectory(Path.Combine(game, PatcherSettings.StateFolder, "tmp")).FullName;
            File.WriteAllBytes(Path.Combine(tmp, Path.GetFileName(blob) + ".part"), file.Content.Take(3000).ToArray());

            PatchResult result = await Run();

            Assert.True(result.Success, result.Message);
            AssertInstalled(game, file);
            Assert.Equal(new[] { "files/" + Path.GetFileName(blob).Substring(0, 2) + "/" + Path.GetFileName(blob) + " 3000-" }, BlobRequests);
        }

        [Fact]
        public async Task ACorruptBundleEntryIsFetchedOnItsOwn()
        {
            GameFile[] files = SmallFiles(48);
            server.Publish("1", 4096, files);
            string bundle = Path.Combine(server.Folder, "bundles", "1.tar");
            byte[] tar = File.ReadAllBytes(bundle);
            string corrupted = Encoding.ASCII.GetString(tar, 0, 64);
            tar[512] ^= 0xFF;
            File.WriteAllBytes(bundle, tar);

            PatchResult result = await Run();

            Assert.True(result.Success, result.Message);
            AssertInstalled(game, files);
            Assert.Equal(new[] { "files/" + corrupted.Substring(0, 2) + "/" + corrupted }, BlobRequests);
        }

        [Fact]
        public async Task AManifestWhoseSignatureDoesNotMatchIsRefused()
        {
            server.Publish("1", 4096, new GameFile("a.txt", "a"));
            File.AppendAllText(Path.Combine(server.Folder, PatcherSettings.ManifestFile), " ");

            PatchResult result = await Run();

            Assert.Equal("Update Check Failed", result.Title);
            Assert.False(File.Exists(Path.Combine(game, "a.txt")));
        }

        [Fact]
        public async Task AMissingManifestIsAConnectionProblem()
        {
            Assert.Equal("Connection Problem", (await Run()).Title);
        }

        [Fact]
        public async Task AnUnsafePathInASignedManifestStopsTheUpdate()
        {
            server.Publish("1", 4096, new GameFile("../escaped.txt", "outside"));

            PatchResult result = await Run();

            Assert.Equal("Update Failed", result.Title);
            Assert.False(File.Exists(Path.Combine(game, "..", "escaped.txt")));
        }

        [Fact]
        public async Task NothingIsWrittenWhileTheGameRuns()
        {
            server.Publish("1", 4096, new GameFile("a.txt", "a"));
            string client = Path.Combine(server.Folder, PatcherSettings.GameProcessName);
            File.Copy("/bin/sleep", client);
            using (Process running = Process.Start(new ProcessStartInfo(client, "60") { UseShellExecute = false }))
            {
                try
                {
                    PatchResult result = await Run();

                    Assert.Equal("Game Client Running", result.Title);
                    Assert.False(File.Exists(Path.Combine(game, "a.txt")));
                }
                finally
                {
                    running.Kill();
                    running.WaitForExit();
                }
            }
        }

        [Fact]
        public async Task ADeveloperFolderIsNeverPatched()
        {
            File.WriteAllText(Path.Combine(game, PatcherSettings.DevMarkerFile), "");

            Assert.True((await Run()).Success);
            Assert.Empty(server.Requests);
        }
    }
}
