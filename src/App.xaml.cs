using System.Net.Http;
using System.Windows;

namespace MisaTia
{
    internal sealed partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // One connection pool for the whole program: the patch run and the slideshow share it.
            new MainWindow(new HttpClient(), AppOptions.Parse(e.Args)).Show();
        }
    }
}
