using System;
using System.IO;
using Xunit;

namespace MisaTia.Tests
{
    /// <summary>The rules the patch runs and the window rest on.</summary>
    public sealed class RulesTests
    {
        [Fact]
        public void PercentFollowsBytesElseFilesAndStaysWithinBounds()
        {
            var progress = new PatchProgress();
            progress.Begin(PatchPhase.Downloading, 200, 10);
            progress.AddBytes(50);
            progress.FileDone();
            Assert.Equal(25, progress.Read().Percent);
            progress.AddBytes(300);
            Assert.Equal(100, progress.Read().Percent);
            progress.AddBytes(-500);
            Assert.Equal(0, progress.Read().Percent);

            progress.Begin(PatchPhase.Checking, 0, 4);
            progress.FileDone();
            Assert.Equal(25, progress.Read().Percent);

            progress.Begin(PatchPhase.Connecting, 0, 0);
            Assert.Equal(0, progress.Read().Percent);
        }

        [Fact]
        public void SizesReadInBinaryMegabytesAndGigabytesFrom1000MB()
        {
            Assert.Equal("153.14 MB", Format.Size(160580410));
            Assert.Equal("999.00 MB", Format.Size(999L * 1024 * 1024));
            Assert.Equal("0.98 GB", Format.Size(1000L * 1024 * 1024));
        }

        [Fact]
        public void OptionsComeFromTheArgumentsTheSelfUpdatePasses()
        {
            AppOptions given = AppOptions.Parse(new[] { "--updated", "--dir", "game" });
            Assert.Equal(Path.GetFullPath("game"), given.GameDirectory);
            Assert.True(given.DirectoryFromArgs);
            Assert.True(given.JustUpdated);

            AppOptions plain = AppOptions.Parse(new string[0]);
            Assert.False(plain.DirectoryFromArgs);
            Assert.False(plain.JustUpdated);
            Assert.True(File.Exists(Path.Combine(plain.GameDirectory, "MisaTia.exe")));
        }

        [Fact]
        public void LocalStateTrustsAHashOnlyWhileSizeAndTimeMatch()
        {
            string folder = PatchEngineTests.NewFolder();
            try
            {
                string file = Path.Combine(folder, "a.txt");
                File.WriteAllText(file, "abc");
                LocalState state = LocalState.Load(folder);
                Assert.True(state.WasMissing);
                state.Remember("Data/A.txt", new FileInfo(file), "remembered");
                state.Save();

                LocalState loaded = LocalState.Load(folder);
                Assert.False(loaded.WasMissing);
                Assert.Equal(new[] { "Data/A.txt" }, loaded.ManagedPaths);
                Assert.Equal("remembered", loaded.TryGetHash("data/a.txt", new FileInfo(file)));

                DateTime written = File.GetLastWriteTimeUtc(file);
                File.WriteAllText(file, "abcd");
                File.SetLastWriteTimeUtc(file, written);
                Assert.Null(loaded.TryGetHash("data/a.txt", new FileInfo(file)));
                File.WriteAllText(file, "abc");
                File.SetLastWriteTimeUtc(file, written.AddSeconds(-5));
                Assert.Null(loaded.TryGetHash("data/a.txt", new FileInfo(file)));

                File.WriteAllText(Path.Combine(folder, "state.json"), "{ not json");
                Assert.True(LocalState.Load(folder).WasMissing);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
