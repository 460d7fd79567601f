/*
 * One listed download: its file name, creation time and full path.
 */
namespace YouTubeDownloaderApp.Models;

public class DownloadedFileModel
{
    public string Name { get; set; } = string.Empty;
    public DateTime CreationTime { get; set; }
    public string FilePath { get; set; } = string.Empty;
}
