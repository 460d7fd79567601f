using System.Collections.ObjectModel;
using YouTubeDownloaderApp.Models;

namespace YouTubeDownloaderApp.Views
{
    public partial class DownloadsPage : ContentPage
    {
        public ObservableCollection<DownloadedFileModel> DownloadedFiles { get; set; } = new ObservableCollection<DownloadedFileModel>();

        public DownloadsPage()
        {
            InitializeComponent();
            FilesList.ItemsSource = DownloadedFiles;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            LoadFiles();
        }

        private void LoadFiles()
        {
            try
            {
                DownloadedFiles.Clear();
            }
            catch (Exception) { }
        }

        private async void OnOpenFileClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is DownloadedFileModel file)
            {
                await Launcher.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(file.FilePath),
                    Title = "Open File"
                });
            }
        }
    }
}
