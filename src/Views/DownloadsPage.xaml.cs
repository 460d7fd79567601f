/*
 * Lists files from the download folder, newest first, and hands a chosen file to the system
 * launcher to open. One observable collection is bound once in the constructor and refilled on
 * each appearance and pull-to-refresh.
 */
using System.Collections.ObjectModel;
using YouTubeDownloaderApp.Models;
using YouTubeDownloaderApp.Services;

namespace YouTubeDownloaderApp.Views
{
    public partial class DownloadsPage : ContentPage
    {
        public ObservableCollection<DownloadedFileModel> DownloadedFiles { get; set; } = new ObservableCollection<DownloadedFileModel>();

        public DownloadsPage()
        {
            InitializeComponent();
            // LoadFiles refills this same collection, so the bound list updates without rebinding.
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
                // Errors such as a missing folder are swallowed, leaving the list empty or partly
                // filled.
                foreach (var file in new DirectoryInfo(DownloadService.DownloadsFolder).GetFiles().OrderByDescending(f => f.CreationTime))
                    DownloadedFiles.Add(new DownloadedFileModel { Name = file.Name, CreationTime = file.CreationTime, FilePath = file.FullName });
            }
            catch (Exception) { }
        }

        private void OnRefreshing(object sender, EventArgs e)
        {
            LoadFiles();
            // Loading is synchronous, so the spinner can stop immediately.
            RefreshControl.IsRefreshing = false;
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
