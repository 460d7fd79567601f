/*
 * Finds a YouTube video's title, thumbnail and muxed qualities through YoutubeExplode, and saves a
 * chosen stream into DownloadsFolder. A download reuses the manifest a lookup returned when it is
 * handed one, and fetches a fresh one otherwise. Both kinds of download end in SaveAsync, which
 * deletes its file on any failure.
 */
using YoutubeExplode;
using YoutubeExplode.Common;
using YoutubeExplode.Exceptions;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;
using YouTubeDownloaderApp.Models;

namespace YouTubeDownloaderApp.Services;

public class DownloadService
{
    private readonly YoutubeClient _youtube = new();

    // The one folder that downloads are saved into and that DownloadsPage lists.
    public static string DownloadsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "VidGo");

    // Null when the link holds no video id or the video is not found; other failures throw.
    public async Task<VideoInfoModel?> GetVideoInformationAsync(string url, CancellationToken token)
    {
        // Text with no recognisable id returns null before any network call.
        var id = VideoId.TryParse(url);
        if (id == null) return null;

        try
        {
            var video = await _youtube.Videos.GetAsync(id.Value, token);
            var manifest = await _youtube.Videos.Streams.GetManifestAsync(id.Value, token);

            // Sorting before Distinct keeps each label once, best first: streams at 360p and 720p
            // give "720p", "360p".
            return new VideoInfoModel
            {
                Id = id.Value,
                Title = video.Title,
                ThumbnailUrl = video.Thumbnails.GetWithHighestResolution().Url,
                AvailableQualities = manifest.GetMuxedStreams()
                    .OrderByDescending(s => s.VideoQuality)
                    .Select(s => s.VideoQuality.Label)
                    .Distinct()
                    .ToList(),
                Manifest = manifest
            };
        }
        catch (VideoUnavailableException)
        {
            return null;
        }
    }

    public async Task DownloadVideoAsync(string id, string title, string quality, IProgress<double> progress, CancellationToken token, StreamManifest? manifest)
    {
        // Without a manifest, a download still works at the cost of one more request.
        manifest ??= await _youtube.Videos.Streams.GetManifestAsync(id, token);
        // First throws when no muxed stream has the label.
        await SaveAsync(manifest.GetMuxedStreams().First(s => s.VideoQuality.Label == quality), title, progress, token);
    }

    public async Task DownloadAudioAsync(string id, string title, IProgress<double> progress, CancellationToken token, StreamManifest? manifest)
    {
        manifest ??= await _youtube.Videos.Streams.GetManifestAsync(id, token);
        await SaveAsync(manifest.GetAudioOnlyStreams().GetWithHighestBitrate(), title, progress, token);
    }

    private async Task SaveAsync(IStreamInfo stream, string title, IProgress<double> progress, CancellationToken token)
    {
        Directory.CreateDirectory(DownloadsFolder);
        // Invalid file-name characters become '_'. On Linux only '/' and '\0' are invalid, so
        // "Clip: one/two" saves as "Clip: one_two.mp4".
        var name = string.Join("_", title.Split(Path.GetInvalidFileNameChars()));
        var path = Path.Combine(DownloadsFolder, $"{name}.{stream.Container.Name}");

        try
        {
            await _youtube.Videos.Streams.DownloadAsync(stream, path, progress, token);
        }
        catch
        {
            // A canceled or failed download leaves no partial file behind.
            File.Delete(path);
            // The exception, including a cancellation, still reaches the caller after the delete.
            throw;
        }
    }
}
