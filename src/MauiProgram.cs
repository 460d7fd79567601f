using YouTubeDownloaderApp.ViewModels;
using YouTubeDownloaderApp.Views;

namespace YouTubeDownloaderApp;

public static class MauiProgram
{
    // The phone's MAUI host calls this to start the app.
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Shell makes its pages through these, so MainPage gets its MainViewModel from here.
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<MainPage>();
        builder.Services.AddSingleton<DownloadsPage>();

        return builder.Build();
    }
}
