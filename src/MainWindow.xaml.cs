/*
 * Builds one PatchEngine and one Slideshow over the shared HttpClient, then starts the slideshow
 * unawaited and a normal patch run once the window has loaded. The Check Files button starts the
 * same run as a full check. While a run is going, a 250 ms timer reads the engine's progress
 * snapshot into the bar and texts. Closing the window cancels one token that both the slideshow
 * and the run watch. Play is enabled only after a successful run, and the window closes once the
 * game has started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace MisaTia
{
    /// <summary>The patcher window: the slideshow, the progress of a patch run, and the buttons.</summary>
    internal sealed partial class MainWindow : Window
    {
        private readonly AppOptions options;
        private readonly PatchEngine engine;
        private readonly Slideshow slideshow;
        private readonly DispatcherTimer progressTimer;
        /// <summary>
        /// Cancelled in OnClosing and passed to the slideshow and to every engine run; a run ended
        /// by it is caught as OperationCanceledException in RunPatchAsync.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();

        public MainWindow(HttpClient http, AppOptions options)
        {
            InitializeComponent();
            this.options = options;
            this.engine = new PatchEngine(http, options);
            this.slideshow = new Slideshow(http, SlideImage, new[] { Dot0, Dot1, Dot2, Dot3, Dot4 });
            this.progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // The window polls the engine rather than being called back; a DispatcherTimer ticks
            // on the UI thread, so ShowProgress may touch the controls directly.
            this.progressTimer.Tick += (s, e) => ShowProgress();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The slideshow task is discarded, not awaited, so the patch run starts at once and
            // both go on side by side.
            _ = slideshow.StartAsync(closing.Token);
            await RunPatchAsync(false);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            closing.Cancel();
            slideshow.Stop();
            progressTimer.Stop();
        }

        private async void OnCheckFiles(object sender, RoutedEventArgs e)
        {
            await RunPatchAsync(true);
        }

        private async Task RunPatchAsync(bool fullCheck)
        {
            // Both buttons stay off while a run is going, so no second run can overlap it and the
            // game cannot start mid-patch; Check is turned back on afterwards, Play only on
            // success.
            PlayButton.IsEnabled = false;
            CheckButton.IsEnabled = false;
            progressTimer.Start();

            PatchResult result;
            try
            {
                result = await engine.RunAsync(fullCheck, closing.Token);
            }
            catch (OperationCanceledException)
            {
                // The buttons are left disabled, since the window is going away.
                return;     // the window is closing
            }
            finally
            {
                // Runs on every path, including cancellation, so no tick can fire after the run
                // has ended.
                progressTimer.Stop();
            }

            if (result.RestartRequired)
            {
                // Nothing is re-enabled here; the window simply closes.
                Close();    // the updated patcher is already starting
                return;
            }

            // The timer has stopped, so one last read shows the final phase (Ready or the failure
            // text) instead of whatever the last tick caught.
            ShowProgress();
            CheckButton.IsEnabled = true;
            if (result.Success)
                PlayButton.IsEnabled = true;
            else
                MessageBox.Show(this, result.Message, result.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void ShowProgress()
        {
            var snapshot = engine.Progress.Read();
            PatchProgressBar.Value = snapshot.Percent;
            StatusText.Text = Wording(snapshot.Phase);
            // During a download the detail line is the file name, two spaces, then the bytes done
            // over the total, both formatted by Format.Size; in every other phase it is only the
            // file name.
            DetailText.Text = snapshot.Phase == PatchPhase.Downloading
                ? snapshot.CurrentFile + "  " + Format.Size(snapshot.BytesDone) + " / " + Format.Size(snapshot.BytesTotal)
                : snapshot.CurrentFile;
        }

        private static string Wording(PatchPhase phase)
        {
            switch (phase)
            {
                case PatchPhase.Connecting:   return "Connecting to the update server...";
                case PatchPhase.SelfUpdating: return "Updating the patcher...";
                case PatchPhase.Checking:     return "Checking files...";
                case PatchPhase.Downloading:  return "Downloading...";
                case PatchPhase.Finishing:    return "Finishing...";
                case PatchPhase.Ready:        return "Ready to play.";
                // Covers every phase not listed above, including the failure state.
                default:                      return "The update failed.";
            }
        }

        private void OnPlay(object sender, RoutedEventArgs e)
        {
            // The window closes only when the process actually started; if it did not,
            // StartFromGameFolder has already logged the error and shown it, and the patcher stays
            // open.
            if (StartFromGameFolder(PatcherSettings.GameExecutable))
                Close();
        }

        private void OnSettings(object sender, RoutedEventArgs e)
        {
            StartFromGameFolder(PatcherSettings.ConfigExecutable);
        }

        private bool StartFromGameFolder(string executable)
        {
            try
            {
                // The executable is looked up in the game folder and started directly, not through
                // the shell, with that folder as its working directory so its relative paths
                // resolve there.
                Process.Start(new ProcessStartInfo(Path.Combine(options.GameDirectory, executable))
                {
                    WorkingDirectory = options.GameDirectory,
                    UseShellExecute = false
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Could not start " + executable, ex);
                MessageBox.Show(this, "Could not start " + executable + ": " + ex.Message, "Start Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void OnWebsite(object sender, RoutedEventArgs e) { Process.Start(PatcherSettings.WebsiteUrl); }
        private void OnDiscord(object sender, RoutedEventArgs e) { Process.Start(PatcherSettings.DiscordUrl); }
        private void OnPrevious(object sender, RoutedEventArgs e) { slideshow.NavigatePrevious(); }
        private void OnNext(object sender, RoutedEventArgs e) { slideshow.NavigateNext(); }
    }
}
