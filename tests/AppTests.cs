/*
 * Runs the app end to end through Phone against one shared YouTubeStandIn that serves generated
 * videos. Each test gets a fresh Phone, an unthrottled server and an emptied downloads folder.
 * Acts are given as text, and the checks read the lines that Show prints. Dispose fails a test
 * when the main thread caught any exception during it.
 */
using System.Security.Cryptography;
using Xunit;
using YouTubeDownloaderApp.Services;
using YouTubeDownloaderApp.Stubs;
using YouTubeDownloaderApp.ViewModels;

// Each test starts the app on a new phone, as the host does, against one YouTube stand-in.
public class AppTests : IDisposable
{
    private const string Link = "https://www.youtube.com/watch?v=aaaaaaaaaaa";
    /// <summary>
    /// Declared before YouTube, so HOME already points at the temporary folder when the server adds
    /// its certificate there.
    /// </summary>
    private static readonly string Videos = MakeVideos();
    private static readonly YouTubeStandIn YouTube = new(Videos);
    private readonly Phone _phone = new();

    public AppTests()
    {
        // The server is shared, so a throttle set by an earlier test is reset.
        YouTube.BytesPerSecond = 0;
        if (Directory.Exists(DownloadService.DownloadsFolder)) Directory.Delete(DownloadService.DownloadsFolder, true);
        // MainThread is one static instance behind every Phone, so errors left by earlier tests
        // are dropped.
        _phone.Main.Errors.Clear();
    }

    public void Dispose() => Assert.Empty(_phone.Main.Errors);

    private static string MakeVideos()
    {
        var home = Directory.CreateTempSubdirectory("vidgo").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        var videos = Path.Combine(home, "videos");
        Video(videos, "aaaaaaaaaaa", "Clip: one/two", "360p.mp4", "720p.mp4", "audio.webm");
        // A folder with only a title: the video is found but offers no streams.
        Video(videos, "bbbbbbbbbbb", "No streams");
        return videos;
    }

    private static string Video(string videos, string id, string title, params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(videos, id)).FullName;
        File.WriteAllText(Path.Combine(folder, "title.txt"), title);
        // Each file gets 300,000 random bytes, so a saved copy can be compared byte for byte with
        // its source.
        foreach (var file in files) File.WriteAllBytes(Path.Combine(folder, file), RandomNumberGenerator.GetBytes(300_000));
        return folder;
    }

    /// <summary>
    /// Runs every act in order and returns the lines of the page the last act leaves.
    /// </summary>
    private string[] Do(params string[] acts) => acts.Select(_phone.Do).ToArray()[^1].Split(Environment.NewLine);

    private static string Saved(string name) => Path.Combine(DownloadService.DownloadsFolder, name);

    [Fact]
    public void Start_ShowsHomeWithItsViewModelAndSearchOnlyWithALink()
    {
        Assert.IsType<MainViewModel>(_phone.Tab("Home").BindingContext);
        Assert.Equal("My Downloads", _phone.Tab("Downloads").Title);
        Assert.Contains("[SEARCH] (disabled)", _phone.Show().Split(Environment.NewLine));
        // Once the link has text, SEARCH is enabled.
        Assert.Contains("[SEARCH]", Do("type x"));
    }

    [Fact]
    public void Paste_PutsTheClipboardTextInTheLinkAndABlankClipboardKeepsIt()
    {
        Assert.Contains($"link: {Link}", Do($"copy {Link}", "tap Paste"));
        // "copy  " puts a single space in the clipboard, and the link must stay as it was.
        Assert.Contains($"link: {Link}", Do("copy  ", "tap Paste"));
    }

    [Fact]
    public void Clear_EmptiesTheLinkAndResetsTheSearch()
    {
        var shown = Do($"type {Link}", "tap SEARCH", "wait", "tap Clear");
        Assert.Contains("link: ", shown);
        Assert.Contains("Ready to download?", shown);
        Assert.DoesNotContain("✅ Video Ready", shown);

        YouTube.BytesPerSecond = 100;
        // At 100 bytes per second the search is still loading when Clear is tapped, so Clear
        // cancels it.
        Assert.Contains("🛑 Operation canceled.", Do($"type {Link}", "tap SEARCH", "tap Clear", "wait"));
    }

    [Fact]
    public void About_OpensModallyAndCloses()
    {
        Assert.Equal("== About ==", Do("tap About")[0]);
        Assert.Equal("== VidGo ==", Do("tap Close")[0]);
    }

    [Fact]
    public void PageTapAndSearch_CloseTheKeyboardWithoutError()
    {
        Do("type hello", "tap page", "tap SEARCH", "wait");
    }

    [Fact]
    public void Search_ShowsTheTitleAndQualitiesBestFirstWithTheFirstChosen()
    {
        var shown = Do($"type {Link}", "tap SEARCH", "wait");
        Assert.Contains("Clip: one/two", shown);
        // Qualities are listed best first, 720p before 360p, and the first one is chosen.
        Assert.Contains("quality: 720p | 360p -> 720p", shown);
        Assert.Contains("✅ Video Ready", shown);
    }

    [Theory]
    [InlineData("hello", "⚠️ Invalid URL or video not found.")]
    [InlineData("https://youtu.be/zzzzzzzzzzz", "⚠️ Invalid URL or video not found.")]
    [InlineData("https://youtu.be/bbbbbbbbbbb", "❌ Search failed. Check your link.")]
    public void Search_TellsANonVideoAMissingVideoAndAFailureApart(string link, string status)
    {
        // A good search comes first, so the checks show that the failing one also clears its
        // results. Here "zzzzzzzzzzz" has no folder and reads as not found, while "bbbbbbbbbbb"
        // exists without streams and so counts as a failure.
        var shown = Do($"type {Link}", "tap SEARCH", "wait", $"type {link}", "tap SEARCH", "wait");
        Assert.Contains(status, shown);
        Assert.DoesNotContain("[🎬 Video]", shown);
        Assert.False(((MainViewModel)_phone.Tab("Home").BindingContext).DownloadVideoCommand.CanExecute(null));
    }

    [Fact]
    public void VideoDownload_SavesTheChosenQualityUnderACleanedTitle()
    {
        var shown = Do($"type {Link}", "tap SEARCH", "wait", "pick 360p", "tap 🎬 Video", "wait");
        Assert.Contains("✅ Successfully saved to Gallery!", shown);
        // The saved file must equal the 360p source byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Videos, "aaaaaaaaaaa", "360p.mp4")), File.ReadAllBytes(Saved("Clip: one_two.mp4")));
        // The screen may sleep again once the download ends.
        Assert.False(DeviceStandIns.Display.KeepScreenOn);
    }

    [Fact]
    public void AudioDownload_SavesTheAudioStream()
    {
        var shown = Do($"type {Link}", "tap SEARCH", "wait", "tap 🎵 Audio", "wait");
        Assert.Contains("✅ Successfully saved to Gallery!", shown);
        // The audio keeps its webm container as the extension.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Videos, "aaaaaaaaaaa", "audio.webm")), File.ReadAllBytes(Saved("Clip: one_two.webm")));
    }

    [Fact]
    public void Cancel_StopsARunningDownloadAndLeavesNoFile()
    {
        Do($"type {Link}", "tap SEARCH", "wait");
        // At 50,000 bytes per second a 300,000-byte file takes about six seconds, so the cancel
        // after one second lands mid-download.
        YouTube.BytesPerSecond = 50_000;
        // Do returns after the tap while the download runs on.
        Do("tap 🎬 Video");
        Thread.Sleep(1000);
        Assert.Contains("[Cancel Download]", _phone.Show().Split(Environment.NewLine));
        Do("tap Cancel Download");
        Assert.Contains("🛑 Operation canceled.", Do("wait"));
        Assert.Empty(Directory.GetFiles(DownloadService.DownloadsFolder));
    }

    [Fact]
    public void FailedDownload_SaysSoAndLeavesNoFile()
    {
        var folder = Video(Videos, "ccccccccccc", "Gone", "480p.mp4", "audio.mp4");
        Do("type https://youtu.be/ccccccccccc", "tap SEARCH", "wait");
        // With the file gone, the server answers the audio request with 404, so the download
        // fails.
        File.Delete(Path.Combine(folder, "audio.mp4"));
        // The failure is awaited below by polling up to 200 times 50 ms apart, ten seconds in all,
        // since wait would run its full minute while the app stays busy.
        Do("tap 🎵 Audio");
        // The alert that follows has no platform to answer it here, so the app stays busy.
        for (var i = 0; i < 200 && !_phone.Show().Contains("❌ Download failed."); i++) Thread.Sleep(50);
        Assert.Contains("❌ Download failed.", _phone.Show());
        Assert.Empty(Directory.GetFiles(DownloadService.DownloadsFolder));
    }

    [Fact]
    public void Downloads_ListsTheSavedFilesAndRefreshFindsNewOnes()
    {
        Assert.Contains("No downloads found", Do("tab Downloads"));
        Directory.CreateDirectory(DownloadService.DownloadsFolder);
        File.WriteAllText(Saved("copied.mp4"), "by hand");
        var shown = Do("refresh");
        Assert.Contains("copied.mp4", shown);
        // The row shows today's date because the file was just written.
        Assert.Contains(DateTime.Now.ToString("MMMM dd, yyyy"), shown);
        Assert.False(_phone.Tab("Downloads").FindByName<RefreshView>("RefreshControl").IsRefreshing);
    }

    [Fact]
    public void Open_HandsTheRowsFileToTheLauncher()
    {
        Directory.CreateDirectory(DownloadService.DownloadsFolder);
        File.WriteAllText(Saved("one.mp4"), "1");
        // "open 1" clicks the first row's OPEN button.
        Do("tab Downloads", "open 1");
        Assert.Equal(Saved("one.mp4"), DeviceStandIns.Launcher.Opened.Last());
    }
}
