/*
 * Keeps a game folder in step with a signed remote manifest. RunAsync fetches the manifest, may
 * replace and restart the patcher executable, then decides for each file whether it needs a
 * download, using its size, a hash cached in LocalState or a fresh SHA-256. Needed files are
 * grouped by blob, so one download serves every path with identical content. Small blobs may come
 * from a streamed tar bundle before falling back to single requests. Every download becomes a
 * verified file in the temp folder that Install moves into place and records in LocalState.
 * Progress is shared by all steps, including parallel workers, and a loaded state is saved in a
 * finally block whether the run succeeds or fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MisaTia
{
    /// <summary>
    /// One instance is bound to the game directory given in the options at construction. Besides
    /// the constructor, its public members are RunAsync, the static HashFile and the Progress
    /// object that RunAsync and its helpers update throughout a run.
    /// </summary>
    internal sealed class PatchEngine
    {
        /// <summary>
        /// 128 KiB buffer size, used for file streams, network read buffers and the scratch buffer
        /// that skips tar entries.
        /// </summary>
        private const int CopyBufferSize = 128 * 1024;

        private readonly HttpClient http;
        private readonly string root;
        /// <summary>
        /// Folder inside the game directory that LocalState loads from and that holds the tmp
        /// subfolder; PrepareStateDirectory marks it hidden.
        /// </summary>
        private readonly string stateDirectory;
        /// <summary>
        /// Holds the .part downloads, the numbered copies made for duplicate blobs and the bundle
        /// entry files; CleanTempDirectory empties it except for resumable parts.
        /// </summary>
        private readonly string tempDirectory;
        private readonly AppOptions options;

        /// <summary>
        /// A single instance is reused for the whole run; each phase restarts it through Begin.
        /// </summary>
        public PatchProgress Progress { get; } = new PatchProgress();

        public PatchEngine(HttpClient http, AppOptions options)
        {
            this.http = http;
            this.options = options;
            // Kept exactly as given; the self-update check trims its trailing backslashes before
            // comparing.
            this.root = options.GameDirectory;
            this.stateDirectory = Path.Combine(root, PatcherSettings.StateFolder);
            this.tempDirectory = Path.Combine(stateDirectory, "tmp");
        }

        // ----------------------------------------------------------------
        // Orchestration
        // ----------------------------------------------------------------

        public async Task<PatchResult> RunAsync(bool fullCheck, CancellationToken ct)
        {
            var watch = Stopwatch.StartNew();
            // Declared outside the try so the finally block can save the hashes remembered so far
            // even when patching fails midway.
            LocalState state = null;
            try
            {
                // A developer folder returns before the state folder is created or the server is
                // contacted.
                if (File.Exists(Path.Combine(root, PatcherSettings.DevMarkerFile)))
                {
                    Logger.Info(PatcherSettings.DevMarkerFile + " found: developer folder, nothing is patched here.");
                    Progress.Begin(PatchPhase.Ready, 0, 0);
                    return PatchResult.Ok();
                }

                // Creates the state and tmp folders before any download or state file touches
                // them.
                PrepareStateDirectory();

                Progress.Begin(PatchPhase.Connecting, 0, 0);
                var manifest = await FetchManifestAsync(ct).ConfigureAwait(false);
                Logger.Info($"Manifest {manifest.Version}: {manifest.Files.Count} files.");

                // Runs before the local state is loaded, so a restart leaves state null and the
                // finally block saves nothing.
                if (await SelfUpdateIfNeededAsync(manifest, ct).ConfigureAwait(false))
                    return PatchResult.Restart();

                state = LocalState.Load(stateDirectory);
                // Without a state file no cached hash exists, so every file is read and hashed on
                // this run.
                if (state.WasMissing)
                    fullCheck = true;   // no baseline to trust; verify everything once

                // ---------------- find what is out of date ----------------
                var needed = FindFilesToDownload(manifest, state, fullCheck, ct);
                // BlobSize is what actually crosses the network, which is the compressed size for
                // gzip blobs, so this is the download total rather than the installed size.
                long bytes = needed.Sum(f => f.BlobSize);
                Logger.Info($"Check done in {watch.Elapsed.TotalSeconds:F1}s: {needed.Count} file(s), {Format.Size(bytes)} to download.");

                if (needed.Count > 0)
                {
                    // These checks run only when something will be downloaded; an up-to-date
                    // folder skips them.
                    EnsureGameNotRunning();
                    EnsureDiskSpace(needed);
                    await DownloadAllAsync(needed, manifest.Bundle, state, ct).ConfigureAwait(false);
                }

                // ---------------- housekeeping ----------------
                Progress.Begin(PatchPhase.Finishing, 0, 0);
                // Obsolete files are removed and the manifest is marked complete only after every
                // download succeeded; any exception above skips this block.
                RemoveObsoleteFiles(manifest, state);
                state.MarkComplete(manifest);
                // Runs after installation, so only partial downloads still named in the current
                // manifest survive for the next run to resume.
                CleanTempDirectory(manifest);

                Progress.Begin(PatchPhase.Ready, 0, 0);
                Logger.Info($"Up to date ({manifest.Version}) after {watch.Elapsed.TotalSeconds:F1}s.");
                return PatchResult.Ok();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Logger.Info("Patching cancelled.");
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error("Patching failed", ex);
                Progress.Phase = PatchPhase.Failed;
                // Turns the exception into a user-facing title and message instead of letting it
                // escape.
                return Explain(ex);
            }
            finally
            {
                state?.Save();
            }
        }

        /// <summary>
        /// Makes up to three attempts, retrying transient errors and signature failures after 2 s
        /// and then 4 s. A failure on the third attempt does not match the filter and escapes
        /// directly.
        /// </summary>
        private async Task<PatchManifest> FetchManifestAsync(CancellationToken ct)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // A cache-busting query string defeats any intermediary that
                    // might serve an old copy.
                    string bust = "?t=" + DateTime.UtcNow.Ticks;
                    // The manifest and its signature are requested with the same query value; the
                    // signature bytes are decoded as UTF-8 and checked by PatchManifest.Load
                    // together with the JSON.
                    byte[] json = await GetBytesAsync(PatcherSettings.ManifestFile + bust, ct).ConfigureAwait(false);
                    byte[] sig = await GetBytesAsync(PatcherSettings.SignatureFile + bust, ct).ConfigureAwait(false);
                    return PatchManifest.Load(json, Json.Utf8(sig));
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && attempt < 3
                                           && (IsTransient(ex) || ex is ManifestSignatureException))
                {
                    last = ex;
                    Logger.Warn($"Manifest attempt {attempt} failed: {Logger.Describe(ex)}");
                    // Backoff grows with the attempt: 2 s after the first failure, 4 s after the
                    // second. The delay itself still honours cancellation.
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct).ConfigureAwait(false);
                }
            }
            throw last ?? new InvalidOperationException("Manifest download failed.");
        }

        /// <summary>Small HTTP get with its own timeout, so a dead connection
        /// cannot leave the patcher sitting at 0% forever.</summary>
        private async Task<byte[]> GetBytesAsync(string relativeUrl, CancellationToken ct)
        {
            // The linked source ends the request on either the caller's cancellation or the
            // ManifestTimeout, whichever comes first.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(PatcherSettings.ManifestTimeout);
                try
                {
                    // GetAsync without a completion option buffers the whole body before
                    // returning, so the timeout covers the body as well as the headers.
                    using (var response = await http.GetAsync(PatcherSettings.BaseUrl + relativeUrl, timeout.Token).ConfigureAwait(false))
                    {
                        EnsureSuccess(response, relativeUrl);
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("The update server did not answer in time.");
                }
            }
        }

        // ----------------------------------------------------------------
        // Self update
        // ----------------------------------------------------------------

        private async Task<bool> SelfUpdateIfNeededAsync(PatchManifest manifest, CancellationToken ct)
        {
            // A manifest without a patcher entry never triggers a self update.
            var self = manifest.Patcher;
            if (self == null)
                return false;

            string exe = Assembly.GetEntryAssembly().Location;
            // Case-insensitive comparison with the trailing backslashes removed from root. For
            // example, root "C:\Game\" matches an exe whose folder is "C:\Game".
            bool isCopyInGameFolder = string.Equals(Path.GetDirectoryName(exe), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (!isCopyInGameFolder)
                return false;   // running elsewhere (debugger, an update, ...)

            // Hashes the running executable without progress reporting; an exact hex match with
            // the manifest means no update.
            string current = HashFile(exe, null, ct);
            if (string.Equals(current, self.Hash, StringComparison.Ordinal))
                return false;

            if (options.JustUpdated)
            {
                // We just came back from a self update and the manifest still
                // does not match. Rebooting again would loop forever.
                Logger.Warn("Patcher hash differs from the manifest right after a self update; continuing.");
                return false;
            }

            Logger.Info("Updating the patcher itself.");
            // The progress total is the blob size with a count of one, so the bar follows this
            // single download.
            Progress.Begin(PatchPhase.SelfUpdating, self.BlobSize, 1);
            Progress.CurrentFile = Path.GetFileName(exe);

            // Returns the path of a size- and hash-checked file in the temp folder.
            string download = await DownloadVerifiedAsync(self, ct).ConfigureAwait(false);

            // A running EXE cannot overwrite itself, but it can be renamed.
            string old = exe + ".old";
            // File.Move fails when the destination exists, so any .old file left by an earlier
            // update is cleared first.
            TryDelete(old);
            File.Move(exe, old);
            try
            {
                // If moving the new file in fails, the original is renamed back, so the game
                // folder still has a working patcher.
                File.Move(download, exe);
            }
            catch
            {
                File.Move(old, exe);    // put the original back
                throw;
            }

            // The restarted process gets --updated, plus --dir only when the directory came from
            // the command line. A root of "C:\Game\" is passed as "C:\Game\\" so that the closing
            // quote survives argument parsing.
            string arguments = "--updated";
            if (options.DirectoryFromArgs)
                arguments += " --dir \"" + root + (root.EndsWith("\\") ? "\\" : "") + "\"";   // a lone trailing backslash would escape the quote

            Process.Start(new ProcessStartInfo(exe, arguments)
            {
                WorkingDirectory = root,
                UseShellExecute = false
            });
            // True makes RunAsync return PatchResult.Restart immediately, without loading or
            // saving local state.
            return true;
        }

        // ----------------------------------------------------------------
        // Deciding what to download
        // ----------------------------------------------------------------

        private List<PatchFile> FindFilesToDownload(PatchManifest manifest, LocalState state, bool fullCheck, CancellationToken ct)
        {
            // The total is the sum of uncompressed sizes. Every branch of NeedsDownload adds
            // exactly file.Size, so the checking bar ends at 100% once all files are done.
            Progress.Begin(PatchPhase.Checking, manifest.Files.Sum(f => f.Size), manifest.Files.Count);

            // Concurrent collection because the ForEach body runs on several threads at once.
            var needed = new ConcurrentBag<PatchFile>();
            // Clamped between 2 and 4 workers: a 1-core machine gets 2, an 8-core machine gets 4.
            var parallelOptions = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(2, Math.Min(4, Environment.ProcessorCount)) };

            // Biggest first
            Parallel.ForEach(manifest.Files.OrderByDescending(f => f.Size), parallelOptions, file =>
            {
                // With parallel workers this shows whichever file was started most recently.
                Progress.CurrentFile = file.Path;
                if (NeedsDownload(file, state, fullCheck, ct))
                    needed.Add(file);
                Progress.FileDone();
            });

            // Download the biggest first so the longest transfer starts immediately
            return needed.OrderByDescending(f => f.BlobSize).ToList();
        }

        /// <summary>
        /// Checks run from cheapest to most expensive: existence, the KeepLocal flag, the length,
        /// and only then a cached or freshly computed hash.
        /// </summary>
        private bool NeedsDownload(PatchFile file, LocalState state, bool fullCheck, CancellationToken ct)
        {
            string localPath = file.LocalPath(root);
            var info = new FileInfo(localPath);

            if (!info.Exists)
            {
                Progress.AddBytes(file.Size);
                return true;
            }

            // A save the patcher only ships as a default may already exist
            // with different (player) content. Never recheck content hashes.
            if (file.KeepLocal)
            {
                Progress.AddBytes(file.Size);
                return false;
            }

            // A length that differs from the manifest settles the question without reading the
            // file.
            if (info.Length != file.Size)
            {
                Progress.AddBytes(file.Size);
                return true;
            }

            // The state file is the main speed win on later runs: a file we
            // wrote ourselves, untouched since, is known to be correct without
            // reading it again.
            string hash = fullCheck ? null : state.TryGetHash(file.Path, info);
            // A null hash means either a full check was requested or LocalState has no trustworthy
            // entry for this file as it is now, so the file is read.
            if (hash == null)
            {
                long reported = 0;
                hash = HashFile(info.FullName, n => { reported += n; Progress.AddBytes(n); }, ct);
                // Tops progress up to exactly file.Size, so the total stays right even if the
                // bytes read differ from the length checked above.
                Progress.AddBytes(file.Size - reported);
                // The fresh hash is remembered whether or not it matches, so the next normal run
                // can skip reading this file.
                state.Remember(file.Path, info, hash);
            }
            else
            {
                Progress.AddBytes(file.Size);
            }

            // Ordinal comparison against Hex output, which is lowercase, so manifest hashes must
            // be lowercase hex to count as equal.
            return !string.Equals(hash, file.Hash, StringComparison.Ordinal);
        }

        // ----------------------------------------------------------------
        // Downloading
        // ----------------------------------------------------------------

        private async Task DownloadAllAsync(List<PatchFile> files, PatchBundle bundle, LocalState state, CancellationToken ct)
        {
            // One request per distinct blob, biggest first
            var groups = files.GroupBy(BlobName)
                              .Select(g => g.ToList())
                              .OrderByDescending(g => g[0].BlobSize)
                              .ToList();

            // Groups are classed by their first file's uncompressed Size against the bundle's
            // limit, or the settings default without a bundle. If the limit were 65536, a
            // 65536-byte file would go to the large lane.
            long smallLimit = bundle?.MaxFileSize ?? PatcherSettings.SmallFileBytes;
            var large = groups.Where(g => g[0].Size >= smallLimit).ToList();
            var small = groups.Where(g => g[0].Size < smallLimit).ToList();

            // The bundle is only worth its one failure mode when there are many
            // small files to save round trips on.
            bool useBundle = bundle != null && small.Count >= PatcherSettings.BundleMinFiles;

            // The byte total counts each distinct blob once, because a group downloads once. The
            // file count counts every path, because FileDone is called per installed file.
            Progress.Begin(PatchPhase.Downloading, groups.Sum(g => g[0].BlobSize), files.Count);

            // Cancelled by the first worker that fails. The other lane then stops taking new
            // groups, and in-flight downloads see the token and abort.
            using (var failed = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Two lanes run side by side: large groups download directly, while the small lane
                // tries the bundle first and then downloads whatever it left.
                var workers = new[]
                {
                    DrainAsync(large, parallel: PatcherSettings.MaxParallelDownloads),
                    Task.Run(async () =>
                    {
                        // Without the bundle, every small group is downloaded on its own.
                        IReadOnlyCollection<List<PatchFile>> rest = small;
                        if (useBundle)
                        {
                            try
                            {
                                // The bundle returns the groups it could not install, which then
                                // go through the normal single downloads.
                                rest = await DownloadBundleAsync(bundle, small, state, failed.Token).ConfigureAwait(false);
                            }
                            catch
                            {
                                // A non-transient bundle failure, such as a disk error, stops the
                                // large lane too.
                                failed.Cancel();
                                throw;
                            }
                        }
                        await DrainAsync(rest, parallel: PatcherSettings.SmallFileParallelDownloads).ConfigureAwait(false);
                    })
                };

                try
                {
                    await Task.WhenAll(workers).ConfigureAwait(false);
                }
                catch
                {
                    // A cancellation by the caller surfaces as OperationCanceledException, which
                    // RunAsync logs as a cancellation.
                    ct.ThrowIfCancellationRequested();
                    // Surface the real cause, not a cancellation
                    var cause = workers.Where(w => w.IsFaulted)
                                       .SelectMany(w => w.Exception.InnerExceptions)
                                       .FirstOrDefault(e => !(e is OperationCanceledException));
                    // The first failure that is not a cancellation is rethrown. The cancellations
                    // caused by failed.Cancel in other workers are not the cause and are dropped.
                    if (cause != null)
                        throw cause;
                    // Only cancellations were seen, so the exception from WhenAll is rethrown as
                    // it is.
                    throw;
                }

                // Starts Min(parallel, count) workers that pull groups from a shared queue. With
                // no items the pool is empty and WhenAll completes at once.
                async Task DrainAsync(IReadOnlyCollection<List<PatchFile>> items, int parallel)
                {
                    var queue = new ConcurrentQueue<List<PatchFile>>(items);
                    Task[] pool = Enumerable.Range(0, Math.Min(parallel, items.Count))
                                            .Select(_ => Task.Run(() => Worker()))
                                            .ToArray();
                    await Task.WhenAll(pool).ConfigureAwait(false);

                    async Task Worker()
                    {
                        // The failure token is checked before each dequeue, so after any failure
                        // no new group starts.
                        while (!failed.IsCancellationRequested && queue.TryDequeue(out var group))
                        {
                            try
                            {
                                await DownloadGroupAsync(group, state, failed.Token).ConfigureAwait(false);
                            }
                            catch
                            {
                                // Signals the sibling workers and the other lane before the
                                // exception propagates.
                                failed.Cancel();
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The key for grouping and for bundle entry names: a file with hash h and Gzip set yields
        /// "h.gz", without Gzip just "h".
        /// </summary>
        private static string BlobName(PatchFile f) => f.Hash + (f.Gzip ? ".gz" : "");

        /// <summary>
        /// Downloads the shared blob once and installs it for every path in the group.
        /// </summary>
        private async Task DownloadGroupAsync(List<PatchFile> group, LocalState state, CancellationToken ct)
        {
            var first = group[0];
            Progress.CurrentFile = first.Path;

            string part = await DownloadVerifiedAsync(first, ct).ConfigureAwait(false);
            for (int i = 1; i < group.Count; i++)
            {
                string copy = part + "." + i;
                // Numbered copies (part.1, part.2, ...) overwrite leftovers from an earlier failed
                // run.
                File.Copy(part, copy, true);
                Install(copy, group[i], state);
                Progress.FileDone();
            }
            // The first file is installed last, because Install moves the .part file away and the
            // copies above need it in place.
            Install(part, first, state);
            Progress.FileDone();
        }

        /// <summary>
        /// Streams a tar archive and installs the entries that match wanted groups. It returns the
        /// groups still missing when the stream ends or breaks with a transient error.
        /// </summary>
        private async Task<List<List<PatchFile>>> DownloadBundleAsync(PatchBundle bundle, List<List<PatchFile>> small, LocalState state, CancellationToken ct)
        {
            // Keyed by blob name with ordinal comparison, so tar entry names must match BlobName
            // exactly. The keys are unique because groups were formed by that same name.
            var wanted = small.ToDictionary(g => BlobName(g[0]), g => g, StringComparer.Ordinal);
            long planned = small.Sum(g => g[0].BlobSize);
            long received = 0;
            Progress.CurrentFile = "small files";

            try
            {
                // ResponseHeadersRead lets the body be read as a stream instead of being buffered
                // in memory.
                using (var response = await http.GetAsync(PatcherSettings.BaseUrl + bundle.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    EnsureSuccess(response, bundle.Url);
                    // Content-Length replaces the estimate in the progress total. If the estimate
                    // was 900,000 bytes and the header says 1,000,000, the total grows by 100,000.
                    // Without the header, the estimate stays.
                    long actual = response.Content.Headers.ContentLength ?? planned;
                    Progress.AddTotal(actual - planned);
                    planned = actual;

                    // Disposing the response on cancellation or stall is what unblocks a read that
                    // is waiting on the network.
                    using (var network = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var stall = new CancellationTokenSource())
                    using (ct.Register(response.Dispose))
                    using (stall.Token.Register(response.Dispose))
                    using (var source = new CountingStream(network, n => { received += n; Progress.AddBytes(n); }))
                    {
                        // Tar headers and data are laid out in 512-byte blocks.
                        var header = new byte[512];
                        var scratch = new byte[CopyBufferSize];

                        try
                        {
                            // The loop ends on a short header read (end of stream) or on an
                            // all-zero block, the tar end marker.
                            while (await ReadFullyAsync(source, header, 512, stall).ConfigureAwait(false) == 512
                                   && header.Any(b => b != 0))
                            {
                                // Standard tar header fields: a NUL-terminated name in the first
                                // 100 bytes, the size as octal text at offset 124 and the type
                                // flag at offset 156.
                                string name = TarString(header, 0, 100);
                                long size = TarOctal(header, 124, 12);
                                char type = (char)header[156];
                                // The entry's data is padded up to a whole block: a size of 1000
                                // occupies 1024 bytes, a size of 0 occupies none.
                                long padded = (size + 511) / 512 * 512;

                                // Only regular files up to 4 MiB that are still wanted are read
                                // into memory. Every other entry is skipped whole, padding
                                // included.
                                if ((type == '0' || type == 0) && size <= 4 * 1024 * 1024 &&
                                    wanted.TryGetValue(name, out var group))
                                {
                                    byte[] data = new byte[size];
                                    if (await ReadFullyAsync(source, data, (int)size, stall).ConfigureAwait(false) != size)
                                        throw new EndOfStreamException("Bundle ended early.");
                                    // Skips only the padding after the data just read, so the next
                                    // read starts at the next header.
                                    await SkipAsync(source, padded - size, scratch, stall).ConfigureAwait(false);

                                    // A successful install takes the name out of wanted, so a
                                    // later entry with the same name is skipped.
                                    if (InstallFromBundle(name, data, group, state))
                                        wanted.Remove(name);
                                    // Otherwise it stays in `wanted` and is
                                    // fetched on its own afterwards
                                }
                                else
                                {
                                    await SkipAsync(source, padded, scratch, stall).ConfigureAwait(false);
                                }
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is WebException)
                        {
                            // Cancellation by the caller wins over any I/O error it caused by
                            // disposing the response.
                            ct.ThrowIfCancellationRequested();
                            // Disk errors and in-use files are rethrown unchanged, so they fail
                            // the run instead of being treated as a network problem.
                            if (ex is IOException ioException && (IsDiskError(ioException) || ioException is FileInUseException))
                                throw;
                            // Every other stream failure becomes an HttpRequestException, which
                            // IsTransient accepts, so the outer catch logs it and falls back to
                            // single downloads.
                            throw new HttpRequestException(stall.IsCancellationRequested
                                ? "The bundle download stalled."
                                : "Connection lost during the bundle download.", ex);
                        }
                    }
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && IsTransient(ex) && !(ex is FileInUseException))
            {
                // The bundle failure is logged and not rethrown; the method goes on to return what
                // is still wanted.
                Logger.Warn("Small-file bundle unavailable, fetching those files one by one: " + Logger.Describe(ex));
            }

            // Whatever is left - a corrupt entry, a file added since the
            // bundle was built, or the whole bundle dying mid-way - goes back
            // to one file per request.
            var rest = wanted.Values.ToList();
            // Removes the part of the bundle estimate that was never received and adds the
            // leftover groups' own downloads. If the request fails before any byte arrives, every
            // small group is left over: -planned + planned = 0, so the total is unchanged.
            Progress.AddTotal((received - planned) + rest.Sum(g => g[0].BlobSize));
            if (rest.Count > 0)
                Logger.Info($"{small.Count - rest.Count} small file(s) from the bundle, {rest.Count} fetched separately.");
            // Empty when the bundle delivered every wanted group.
            return rest;
        }

        /// <summary>
        /// Returns false whenever the entry cannot be trusted, which leaves the group in wanted for
        /// a separate download. It returns true only after every path in the group is installed.
        /// </summary>
        private bool InstallFromBundle(string name, byte[] data, List<PatchFile> group, LocalState state)
        {
            var first = group[0];
            byte[] content = data;

            try
            {
                if (first.Gzip)
                {
                    using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                    using (var plain = new MemoryStream((int)Math.Min(int.MaxValue, first.Size)))
                    {
                        gzip.CopyTo(plain);
                        content = plain.ToArray();
                    }
                }
            }
            catch (InvalidDataException)
            {
                // A damaged gzip stream in one entry affects only that group.
                Logger.Warn("Bundle entry for " + first.Path + " is corrupt; fetching it separately.");
                return false;
            }

            string hash;
            using (var sha = SHA256.Create())
                hash = Hex(sha.ComputeHash(content));
            // Both the length and the hash must match before anything is written to the game
            // folder.
            if (content.Length != first.Size || !string.Equals(hash, first.Hash, StringComparison.Ordinal))
            {
                Logger.Warn("Bundle entry for " + first.Path + " failed its checksum; fetching it separately.");
                return false;
            }

            for (int i = 0; i < group.Count; i++)
            {
                // Each path gets its own temp file, named name + ".b" + i, because Install moves
                // the file it is given.
                string copy = Path.Combine(tempDirectory, name + ".b" + i);
                File.WriteAllBytes(copy, content);
                Progress.CurrentFile = group[i].Path;
                Install(copy, group[i], state);
                Progress.FileDone();
            }
            return true;
        }

        /// <summary>
        /// Reads until count bytes arrive or the stream ends, so a short result means end of
        /// stream. The stall timer is re-armed before each read, so it measures silence rather than
        /// total time.
        /// </summary>
        private static async Task<int> ReadFullyAsync(Stream source, byte[] buffer, int count, CancellationTokenSource stall)
        {
            int total = 0;
            while (total < count)
            {
                stall.CancelAfter(PatcherSettings.StallTimeout);
                int read = await source.ReadAsync(buffer, total, count - total).ConfigureAwait(false);
                if (read == 0)
                    break;
                total += read;
            }
            // Disarmed after reading, so time spent installing entries between reads does not
            // count as a stall.
            stall.CancelAfter(Timeout.Infinite);
            return total;
        }

        /// <summary>
        /// Reads in chunks of up to the scratch size. An early end throws EndOfStreamException, an
        /// IOException that the bundle's catch turns into a connection error.
        /// </summary>
        private static async Task SkipAsync(Stream source, long count, byte[] scratch, CancellationTokenSource stall)
        {
            while (count > 0)
            {
                int read = await ReadFullyAsync(source, scratch, (int)Math.Min(scratch.Length, count), stall).ConfigureAwait(false);
                if (read == 0)
                    throw new EndOfStreamException("Bundle ended early.");
                count -= read;
            }
        }

        /// <summary>
        /// Stops at the first NUL or at the field length, whichever comes first, and reads the
        /// bytes as ASCII.
        /// </summary>
        private static string TarString(byte[] header, int offset, int length)
        {
            int end = offset;
            while (end < offset + length && header[end] != 0)
                end++;
            return Encoding.ASCII.GetString(header, offset, end - offset);
        }

        /// <summary>
        /// Space and NUL padding are trimmed and an empty field counts as 0. For example,
        /// "00000001750" parses as octal 1750 = 1000 bytes.
        /// </summary>
        private static long TarOctal(byte[] header, int offset, int length)
        {
            string text = TarString(header, offset, length).Trim(' ', '\0');
            return text.Length == 0 ? 0 : Convert.ToInt64(text, 8);
        }

        /// <summary>Download one blob, resuming if possible, and check its hash.
        /// The result is always a verified, uncompressed file in the temp folder.</summary>
        private async Task<string> DownloadVerifiedAsync(PatchFile file, CancellationToken ct)
        {
            // Same name pattern that CleanTempDirectory keeps, so an unfinished download survives
            // between runs and can be resumed.
            string part = Path.Combine(tempDirectory, file.Hash + (file.Gzip ? ".gz" : "") + ".part");

            for (int attempt = 1;; attempt++)
            {
                // Bytes reported during this attempt are taken back out of progress on failure, so
                // a retried blob is not counted twice.
                long counted = 0;
                try
                {
                    await DownloadAttemptAsync(file, part, n => { counted += n; Progress.AddBytes(n); }, ct).ConfigureAwait(false);
                    return part;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested && attempt < PatcherSettings.MaxAttempts && IsTransient(ex))
                {
                    Progress.AddBytes(-counted);
                    if (ex is InvalidDataException)
                        TryDelete(part);    // checksum or size mismatch: start from zero
                    Logger.Warn($"{file.Path}: attempt {attempt} failed, retrying: {Logger.Describe(ex)}");
                    // Backoff of 2 << (attempt - 1) seconds, capped at 30: 2, 4, 8, 16, then 30 s
                    // instead of 32.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 << (attempt - 1))), ct).ConfigureAwait(false);
                }
                catch when (!ct.IsCancellationRequested)
                {
                    Progress.AddBytes(-counted);
                    throw;
                }
            }
        }

        /// <summary>
        /// Makes one attempt: it resumes an uncompressed .part file with an HTTP Range request,
        /// hashes every byte including those already on disk, and checks the final size and hash. A
        /// mismatch throws InvalidDataException, which the retry loop answers by deleting the part
        /// file.
        /// </summary>
        private async Task DownloadAttemptAsync(PatchFile file, string part, Action<long> report, CancellationToken ct)
        {
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                long existing = 0;
                if (File.Exists(part))
                {
                    // A compressed .part file cannot be resumed, and one larger
                    // than the manifest says is useless; both start over.
                    existing = file.Gzip ? -1 : new FileInfo(part).Length;

                    if (existing < 0 || existing > file.Size)
                    {
                        File.Delete(part);
                        existing = 0;
                    }
                }

                // A leftover .part file is hashed first so the checksum covers
                // the bytes that are already there.
                if (existing > 0)
                    existing = HashExistingPart(part, existing, sha, report, ct);

                long written = existing;
                // A part file already at full size skips the network and is only verified below. A
                // zero-byte file still makes a request, so an empty file gets written.
                if (existing < file.Size || file.Size == 0)
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, PatcherSettings.BaseUrl + file.BlobUrl);
                    // Asks for everything from the first missing byte to the end.
                    if (existing > 0)
                        request.Headers.Range = new RangeHeaderValue(existing, null);

                    using (request)
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        EnsureSuccess(response, file.Path);

                        // A server that ignores the range sends the whole body. Progress and hash
                        // are reset and the file is rewritten from the start, with Create below
                        // instead of Append.
                        if (existing > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            // The server ignored the range request. Start over
                            // rather than patch it together out of order.
                            report(-existing);
                            sha.GetHashAndReset();
                            written = existing = 0;
                        }

                        // Append only when resuming.
                        var fileMode = existing > 0 ? FileMode.Append : FileMode.Create;

                        using (var output = new FileStream(part, fileMode, FileAccess.Write, FileShare.None, CopyBufferSize, FileOptions.SequentialScan))
                        using (var network = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var stall = new CancellationTokenSource())
                        using (ct.Register(response.Dispose))
                        using (stall.Token.Register(response.Dispose))
                        {
                            // A stalled server can keep the connection open forever;
                            // the stall timer disposes the response to end the read.
                            Stream source = new CountingStream(network, report);
                            // Wrapping after the counter means written, the hash and the file all
                            // see decompressed bytes, which are compared with file.Size.
                            if (file.Gzip)
                                source = new GZipStream(source, CompressionMode.Decompress);

                            var buffer = new byte[CopyBufferSize];
                            try
                            {
                                while (true)
                                {
                                    // Re-armed on every read, so only a gap longer than
                                    // StallTimeout between chunks counts as a stall.
                                    stall.CancelAfter(PatcherSettings.StallTimeout);
                                    int read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                                    if (read == 0)
                                        break;

                                    written += read;
                                    // Stops as soon as the data exceeds the manifest size. With
                                    // Size 1000, a read that brings the total to 1200 throws
                                    // before it is hashed or written.
                                    if (written > file.Size)
                                        throw new InvalidDataException(file.Path + " is larger than the manifest says.");

                                    sha.AppendData(buffer, 0, read);
                                    await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                }
                                stall.CancelAfter(Timeout.Infinite);
                            }
                            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is WebException)
                            {
                                // Cancellation first, then a stall, then disk errors, each kept
                                // apart so the retry logic and Explain treat them correctly.
                                ct.ThrowIfCancellationRequested();
                                if (stall.IsCancellationRequested)
                                    throw new TimeoutException("The download of " + file.Path + " stalled.");
                                if (ex is IOException ioException && IsDiskError(ioException))
                                    throw;
                                throw new HttpRequestException("Connection lost while downloading " + file.Path + ".", ex);
                            }
                            finally
                            {
                                // Disposing the outer stream also closes the wrapped counting and
                                // network streams, because GZipStream owns its inner stream by
                                // default.
                                source.Dispose();
                            }
                        }
                    }
                }

                // Also checks part files that were complete on disk and needed no request.
                if (written != file.Size)
                    throw new InvalidDataException($"{file.Path} downloaded with {written} bytes, expected {file.Size}.");

                string hash = Hex(sha.GetHashAndReset());
                if (!string.Equals(hash, file.Hash, StringComparison.Ordinal))
                    throw new InvalidDataException(file.Path + " failed its checksum.");
            }
        }

        /// <summary>
        /// Feeds up to length bytes of the existing file into the shared hash, reporting each chunk
        /// and checking cancellation between chunks. It returns the count actually read.
        /// </summary>
        private static long HashExistingPart(string part, long length, IncrementalHash sha, Action<long> report, CancellationToken ct)
        {
            using (var input = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan))
            {
                var buffer = new byte[CopyBufferSize];
                long total = 0;
                int read;
                while (total < length && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length - total))) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, read);
                    total += read;
                    report(read);
                }
                return total;
            }
        }

        /// <summary>
        /// Moves a verified temp file onto its target, clearing the read-only attribute first. A
        /// sharing violation becomes FileInUseException, and the installed hash is recorded.
        /// </summary>
        private void Install(string part, PatchFile file, LocalState state)
        {
            string target = file.LocalPath(root);
            // Creates any missing parent folders of the target.
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            try
            {
                if (File.Exists(target))
                {
                    // Damaged, migrated, or tampered files may have odd
                    // attributes. Writing over them must not fail with a
                    // misleading "access denied".
                    FileAttributes attributes = File.GetAttributes(target);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);

                    try
                    {
                        // No backup file is kept, and metadata errors are ignored.
                        File.Replace(part, target, null, true);
                    }
                    catch (IOException ex) when (!IsSharingViolation(ex) && !IsDiskError(ex))
                    {
                        // Replace() refuses across volumes; fall back to delete + move.
                        File.Delete(target);
                        File.Move(part, target);
                    }
                }
                else
                {
                    // A new file is simply moved; File.Move does not overwrite an existing file.
                    File.Move(part, target);
                }
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                throw new FileInUseException(file.Path, ex);
            }

            // Records the file as written by the patcher, using its current FileInfo, so the next
            // run can trust it without hashing.
            state.Remember(file.Path, new FileInfo(target), file.Hash);
        }

        private void RemoveObsoleteFiles(PatchManifest manifest, LocalState state)
        {
            // Paths compare case-insensitively, so a file that only changed case in the manifest
            // is not treated as obsolete.
            var managed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);

            // ToList takes a snapshot, so the loop does not enumerate the collection while Forget
            // changes the state.
            foreach (string relative in state.ManagedPaths.Where(p => !managed.Contains(p)).ToList())
            {
                // A throwaway PatchFile reuses LocalPath to map the relative path under root.
                var pseudo = new PatchFile { Path = relative };
                string local = pseudo.LocalPath(root);
                try
                {
                    if (File.Exists(local))
                    {
                        File.Delete(local);
                        Logger.Info("Removed obsolete file " + relative);
                    }
                    // The path is forgotten even when the file was already gone. After a failed
                    // delete it stays recorded and is tried again next run.
                    state.Forget(relative);
                }
                catch (Exception ex)
                {
                    // Left over files are harmless and never user data (the
                    // patcher only removes paths it put there).
                    Logger.Warn("Could not remove obsolete file " + relative + ": " + Logger.Describe(ex));
                }
            }
        }

        private void CleanTempDirectory(PatchManifest manifest)
        {
            // Keeps only part files named after blobs in the current manifest; bundle copies,
            // numbered copies and stale parts are deleted.
            var keep = new HashSet<string>(
                manifest.Files.Select(f => f.Hash + (f.Gzip ? ".gz" : "") + ".part"),
                StringComparer.OrdinalIgnoreCase);

            try
            {
                foreach (var entry in new DirectoryInfo(tempDirectory).EnumerateFiles())
                {
                    if (!keep.Contains(entry.Name))
                        TryDelete(entry.FullName);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Temp cleanup: " + Logger.Describe(ex));
            }
        }

        private void PrepareStateDirectory()
        {
            var state = Directory.CreateDirectory(stateDirectory);
            // Adds the hidden flag without clearing any existing attributes.
            state.Attributes |= FileAttributes.Hidden;
            Directory.CreateDirectory(tempDirectory);
        }

        // ----------------------------------------------------------------
        // Helpers
        // ----------------------------------------------------------------

        private static void EnsureGameNotRunning()
        {
            // Any running process with the game's name blocks installation.
            if (Process.GetProcessesByName(PatcherSettings.GameProcessName).Length > 0)
                throw new GameRunningException();
        }

        private void EnsureDiskSpace(List<PatchFile> files)
        {
            // The uncompressed sizes plus a 200 MiB margin: 1024 MiB of files requires 1224 MiB
            // free.
            long needed = files.Sum(f => f.Size) + 200L * 1024 * 1024;
            try
            {
                // A drive that is not ready is not checked at all.
                var drive = new DriveInfo(Path.GetPathRoot(root));
                if (drive.IsReady && drive.AvailableFreeSpace < needed)
                    throw new NotEnoughSpaceException(needed, drive.AvailableFreeSpace);
            }
            catch (ArgumentException)
            {
                // Not a rooted path we can query; carry on and let the
                // file writes fail with a clear error if space really runs out
            }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the file, reporting each chunk read and checking
        /// cancellation between chunks. Other processes may read the file meanwhile, but not write
        /// to it.
        /// </summary>
        public static string HashFile(string path, Action<long> report, CancellationToken ct)
        {
            using (var sha = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan))
            {
                var buffer = new byte[CopyBufferSize];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    report?.Invoke(read);
                }
                // A final empty block completes the hash so that sha.Hash can be read.
                sha.TransformFinalBlock(buffer, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, high nibble first: byte 0xA7 becomes "a7".
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            const string digits = "0123456789abcdef";
            var chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                chars[i * 2] = digits[bytes[i] >> 4];
                chars[i * 2 + 1] = digits[bytes[i] & 0xF];
            }
            return new string(chars);
        }

        private static void EnsureSuccess(HttpResponseMessage response, string what)
        {
            // Any non-2xx status becomes an HttpRequestException, which IsTransient treats as
            // retryable.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The update server answered {(int)response.StatusCode} {response.ReasonPhrase} for {what}.");
        }

        private static bool IsTransient(Exception ex)
        {
            // Server / connection problems are retried
            if (ex is HttpRequestException || ex is WebException || ex is TimeoutException || ex is InvalidDataException || ex is TaskCanceledException)
                return true;

            // A full disk is never transient; retrying just wastes everyone's time
            if (ex is IOException io)
                return !IsDiskError(io) && !IsSharingViolation(io);

            // All other exception types fail at once.
            return false;
        }

        private static bool IsDiskError(IOException ex)
        {
            // Keeps the low 16 bits of the HResult, where the Windows error code sits.
            int code = ex.HResult & 0xFFFF;
            return code == 0x70 || code == 0x27 || code == 0x5;   // full, handle full, access denied
        }

        private static bool IsSharingViolation(IOException ex)
        {
            int code = ex.HResult & 0xFFFF;
            return code == 0x20 || code == 0x21;  // sharing / lock violation
        }

        private static void TryDelete(string path)
        {
            // Any error from the delete is ignored; a leftover file is retried on a later cleanup.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Maps known failures to a title and a user message. Cases are tested in order, so the
        /// first match decides, and any other IOException falls to the default, which shows its own
        /// message.
        /// </summary>
        private static PatchResult Explain(Exception ex)
        {
            switch (ex)
            {
                case GameRunningException _:
                    return PatchResult.Fail("Game Client Running",
                        "Please close the game client so the patcher can update it.");

                case FileInUseException inUse:
                    return PatchResult.Fail("File In Use",
                        inUse.RelativePath + " is in use by another program. Close the game (and anything else using it) and try again.");

                case NotEnoughSpaceException space:
                    return PatchResult.Fail("Not Enough Disk Space",
                        "The update needs " + Format.Size(space.Needed) + " free, but only " + Format.Size(space.Available) + " is available.");

                case ManifestSignatureException _:
                    return PatchResult.Fail("Update Check Failed",
                        "The update list could not be verified. Please try again in a minute.");

                case UnauthorizedAccessException _:
                    return PatchResult.Fail("Access Denied",
                        "The patcher cannot write to the game folder. Move the game out of Program Files or run the patcher as administrator.");

                case IOException io when IsDiskError(io):
                    return PatchResult.Fail("Disk Error", "Writing to the game folder failed: " + io.Message);

                case HttpRequestException _:
                case WebException _:
                case TimeoutException _:
                case TaskCanceledException _:
                    return PatchResult.Fail("Connection Problem",
                        "Could not reach the Garlevik update server. Check your internet connection and try again.");

                default:
                    return PatchResult.Fail("Update Failed", ex.Message);
            }
        }
    }
}
