using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MisaTia
{
    /// <summary>
    /// Rotates server-supplied images with one dot per slide. The DispatcherTimer ticks on the
    /// dispatcher of the thread that builds this object, so it belongs to the UI thread.
    /// </summary>
    public class Slideshow
    {
        // Fixed assets from Resources/Images, not server payload.
        private static readonly BitmapImage DotNormal = LoadDot("dot.png");
        /// <summary>
        /// Static and frozen, so every instance shares the same two bitmaps.
        /// </summary>
        private static readonly BitmapImage DotActive = LoadDot("dot_hover.png");
        private static readonly TimeSpan SlideInterval = TimeSpan.FromSeconds(5);

        private readonly HttpClient client;
        private readonly Image slideshowImageControl;
        private readonly Image[] dotControls;
        private readonly DispatcherTimer timer;
        private List<BitmapImage> images = new List<BitmapImage>();
        /// <summary>
        /// -1 means nothing is shown yet. Show(0) sets it before the timer ever starts.
        /// </summary>
        private int currentImageIndex = -1;

        public Slideshow(HttpClient httpClient, Image imageControl, Image[] dots)
        {
            this.client = httpClient;
            this.slideshowImageControl = imageControl;
            this.dotControls = dots;
            this.timer = new DispatcherTimer { Interval = SlideInterval };
            // The index is not bounded here; Show wraps it.
            this.timer.Tick += (s, e) => this.Show(this.currentImageIndex + 1);
        }

        public async Task StartAsync(CancellationToken ct)
        {
            try
            {
                // Decoding a batch of server PNGs is CPU work, so it stays off
                // the UI thread; the images are frozen and load in parallel.
                var loaded = await Task.Run(() => DownloadImagesAsync(ct), ct);
                // With no images the timer never starts and the image control keeps its current
                // content.
                if (loaded.Count == 0)
                    return;

                // The await keeps the caller's context, so when started on the UI thread, this
                // assignment, Show and the timer all run there.
                this.images = loaded;
                this.Show(0);
                this.timer.Start();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The slideshow is decoration: a missing or corrupt image must
                // never stop the patcher.
                Logger.Warn("Slideshow unavailable: " + Logger.Describe(ex));
            }
        }

        /// <summary>
        /// Only halts rotation; the images stay loaded and the current slide stays on screen.
        /// </summary>
        public void Stop() => this.timer.Stop();

        public void NavigateNext() => this.Navigate(1);

        public void NavigatePrevious() => this.Navigate(-1);

        private void Navigate(int step)
        {
            // Clicks that arrive before any image has loaded are ignored.
            if (this.images.Count == 0)
                return;

            this.Show(this.currentImageIndex + step);

            // Turning the slide by hand restarts the five seconds, instead of
            // the show jumping away the moment the player is reading it.
            this.timer.Stop();
            this.timer.Start();
        }

        private void Show(int index)
        {
            if (this.images.Count == 0)
                return;

            // Wraps both ways. With 3 images, 3 becomes 0 and -1 becomes ((-1 % 3) + 3) % 3 = 2.
            // The extra add is there because C# % keeps the sign of the dividend.
            this.currentImageIndex = ((index % this.images.Count) + this.images.Count) % this.images.Count;
            this.slideshowImageControl.Source = this.images[this.currentImageIndex];
            // Extra dots stay normal. With more images than dots, no dot lights up for the later
            // slides.
            for (int i = 0; i < this.dotControls.Length; i++)
                this.dotControls[i].Source = i == this.currentImageIndex ? DotActive : DotNormal;
        }

        private async Task<List<BitmapImage>> DownloadImagesAsync(CancellationToken ct)
        {
            string baseUrl = PatcherSettings.BaseUrl + PatcherSettings.SlideshowFolder;
            byte[] listing;
            // The listing is re-read every launch: it is how the slideshow
            // changes without touching the patcher.
            using (var response = await client.GetAsync(baseUrl + "listing.json?t=" + DateTime.UtcNow.Ticks, ct).ConfigureAwait(false))
            {
                // A failed listing request means no slideshow, not an exception.
                if (!response.IsSuccessStatusCode)
                    return new List<BitmapImage>();
                listing = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }

            // A null entry or a missing filename becomes null here and IsPlainFileName drops it.
            var names = Json.Read<List<SlideEntry>>(listing).Select(e => e?.FileName)
                             .Where(IsPlainFileName)
                             .ToList();
            if (names.Count == 0)
                return new List<BitmapImage>();

            // One request each, all at once. Only plain names are accepted and
            // each is sent as one escaped path segment, so a listing entry
            // cannot reach outside the slideshow folder.
            var loads = names.Select(async name =>
            {
                try
                {
                    var data = await client.GetByteArrayAsync(baseUrl + Uri.EscapeDataString(name)).ConfigureAwait(false);
                    return Decode(data);
                }
                catch (Exception ex)
                {
                    // One bad image is logged and dropped; the others still show.
                    Logger.Warn("Slideshow image " + name + ": " + Logger.Describe(ex));
                    return null;
                }
            }).ToList();

            var results = await Task.WhenAll(loads).ConfigureAwait(false);
            // Listing order is kept with failures removed, so dot i matches the i-th surviving
            // image, not the i-th listing entry.
            return results.Where(img => img != null).ToList();
        }

        private static BitmapImage Decode(byte[] data)
        {
            var img = new BitmapImage();
            // Disposing the stream right after EndInit is fine because OnLoad has already read all
            // of it.
            using (var stream = new MemoryStream(data))
            {
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;          // read now, hold no stream
                img.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                img.StreamSource = stream;
                img.EndInit();
            }
            img.Freeze();   // usable from the UI thread as well
            return img;
        }

        /// <summary>One entry of slideshow/listing.json.</summary>
        [DataContract]
        private sealed class SlideEntry
        {
            [DataMember(Name = "filename")]
            public string FileName { get; set; }
        }

        // A name, not a path: rejects separators, drive colons and dot files.
        private static bool IsPlainFileName(string name)
        {
            // Accepts "a.png" but rejects "../x.png", "sub/x.png", "C:x.png" and ".hidden".
            return !string.IsNullOrWhiteSpace(name)
                && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                && !name.StartsWith(".");
        }

        private static BitmapImage LoadDot(string file)
        {
            // Pack URI into the application's own embedded resources.
            var img = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/" + file, UriKind.Absolute));
            img.Freeze();
            return img;
        }
    }
}
