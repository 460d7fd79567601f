/*
 * Loads the Shell's layout from its paired XAML markup.
 */
namespace YouTubeDownloaderApp
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
