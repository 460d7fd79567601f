using YoutubeExplode.Videos.Streams;

namespace YouTubeDownloaderApp.Models;

public class VideoInfoModel
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;
    public List<string> AvailableQualities { get; set; } = new();

    // The manifest fetched by the search, handed back to the downloads so they need not fetch it again.
    public StreamManifest? Manifest { get; set; }
}
