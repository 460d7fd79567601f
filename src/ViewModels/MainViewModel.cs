/*
 * Drives a page that looks up a video from a pasted link and then downloads it as video or audio
 * through a DownloadService. A search fills VideoInfo and the default quality, and that VideoInfo
 * enables the two download commands, which share one download routine. Search and download each
 * replace the shared CancellationTokenSource, and the cancel command triggers whichever one is
 * running. IsBusy gates every command, so search and download can't overlap. The screen is kept on
 * only during a download.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using YouTubeDownloaderApp.Models;
using YouTubeDownloaderApp.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace YouTubeDownloaderApp.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly DownloadService _downloadService;
    /// <summary>
    /// Holds the token source of the current search or download. It is null before the first
    /// operation and after the link is cleared.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadVideoCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadAudioCommand))]
    private VideoInfoModel? _videoInfo;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    string _videoUrl = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotBusy))]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadVideoCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadAudioCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelDownloadCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _selectedQuality = string.Empty;

    [ObservableProperty]
    private bool _isQualityPickerEnabled;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private bool _isDownloadSuccess;

    public MainViewModel()
    {
        _downloadService = new DownloadService();
    }

    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Refreshes all four commands whenever IsBusy flips, so buttons enable or disable as soon as
    /// an operation starts or ends.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        SearchCommand.NotifyCanExecuteChanged();
        DownloadVideoCommand.NotifyCanExecuteChanged();
        DownloadAudioCommand.NotifyCanExecuteChanged();
        CancelDownloadCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task PasteLinkAsync()
    {
        var text = await Clipboard.Default.GetTextAsync();
        // Blank or empty clipboard text is ignored, so an existing link is not wiped by an empty
        // paste.
        if (!string.IsNullOrWhiteSpace(text))
            VideoUrl = text;
    }

    [RelayCommand]
    private void ClearLink()
    {
        VideoUrl = string.Empty;
        ResetSearchState();
    }

    /// <summary>
    /// The can-execute check reads the IsBusy property, so cancel is only enabled while an
    /// operation is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void CancelDownload()
    {
        if (_cts != null && !_cts.IsCancellationRequested)
        {
            _cts.Cancel();
            StatusMessage = "🛑 Canceling operation...";
        }
    }

    [RelayCommand(CanExecute = nameof(CanSearch))]
    private async Task SearchAsync()
    {
        // Cancels and disposes any earlier source before creating a fresh one, so the new search
        // never receives an already-cancelled token.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        IsBusy = true;
        IsDownloading = false;
        IsDownloadSuccess = false;
        StatusMessage = "🔍 Analyzing video data...";

        try
        {
            var info = await _downloadService.GetVideoInformationAsync(VideoUrl, _cts.Token);
            if (info != null)
            {
                VideoInfo = info;
                IsQualityPickerEnabled = true;

                // If the quality list is null or empty, SelectedQuality keeps whatever value it
                // had before.
                if (info.AvailableQualities?.Count > 0)
                    SelectedQuality = info.AvailableQualities[0];

                StatusMessage = "✅ Video Ready";
            }
            else
            {
                VideoInfo = null;
                StatusMessage = "⚠️ Invalid URL or video not found.";
                IsQualityPickerEnabled = false;
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "🛑 Operation canceled.";
        }
        catch (Exception)
        {
            VideoInfo = null;
            StatusMessage = "❌ Search failed. Check your link.";
            IsQualityPickerEnabled = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadVideoAsync() => await ExecuteDownload(true);

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAudioAsync() => await ExecuteDownload(false);

    private async Task ExecuteDownload(bool isVideo)
    {
        // Returns before any busy state is set, so the UI is left unchanged when no video has been
        // looked up.
        if (VideoInfo == null) return;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        IsBusy = true;
        IsDownloading = true;
        IsDownloadSuccess = false;
        DownloadProgress = 0;
        StatusMessage = isVideo ? "Preparing video download..." : "Preparing audio download...";

        try
        {
            DeviceDisplay.Current.KeepScreenOn = true;

            // Progress values are pushed to the main thread because DownloadProgress and
            // StatusMessage are bound to the UI.
            var progress = new Progress<double>(p =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    DownloadProgress = p;
                    // For audio, or for video below 0.92, the text is a whole-number percent in
                    // the current culture, so 0.45 shows as "Downloading: 45%" in en-US. Video at
                    // or above 0.92 shows the success text early.
                    StatusMessage = isVideo && p >= 0.92 ? "Successfully Downloaded" : $"Downloading: {p:P0}";
                });
            });

            if (isVideo)
            {
                await _downloadService.DownloadVideoAsync(
                    VideoInfo.Id,
                    VideoInfo.Title,
                    SelectedQuality,
                    progress,
                    _cts.Token,
                    VideoInfo.Manifest
                );
            }
            else
            {
                await _downloadService.DownloadAudioAsync(
                    VideoInfo.Id,
                    VideoInfo.Title,
                    progress,
                    _cts.Token,
                    VideoInfo.Manifest
                );
            }

            IsDownloadSuccess = true;
            StatusMessage = "✅ Successfully saved to Gallery!";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "🛑 Operation canceled.";
        }
        catch (Exception ex)
        {
            StatusMessage = "❌ Download failed.";
            // The exception message is also shown in an alert, while the status line stays
            // generic.
            await Shell.Current.DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the busy flags and the keep-screen-on
            // setting are always reset.
            IsBusy = false;
            IsDownloading = false;
            DeviceDisplay.Current.KeepScreenOn = false;
        }
    }

    private void ResetSearchState()
    {
        // Also cancels a running operation, then nulls the source so CancelDownload's null check
        // treats nothing as running.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        VideoInfo = null;
        IsQualityPickerEnabled = false;
        IsDownloadSuccess = false;
        DownloadProgress = 0;
        StatusMessage = string.Empty;
    }

    private bool CanSearch() => !string.IsNullOrWhiteSpace(VideoUrl) && !IsBusy;

    /// <summary>
    /// Downloads need a looked-up video and no running operation, so a download can't start while a
    /// search or another download is in progress.
    /// </summary>
    private bool CanDownload() => VideoInfo != null && !IsBusy;
}
