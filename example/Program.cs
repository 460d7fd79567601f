// The phone's host for VidGo: starts the app with the device and YouTube stand-ins of stubs/,
// then reads one act of the user per line and prints the shown page after each (see README.md).
using YouTubeDownloaderApp.Services;
using YouTubeDownloaderApp.Stubs;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <videos folder> [bytes per second]");
    return 2;
}

// The stand-in's certificate and the downloads go under this scratch home, not the user's own.
Environment.SetEnvironmentVariable("HOME", Path.Combine(Path.GetTempPath(), "vidgo-phone"));
using var youtube = new YouTubeStandIn(Path.GetFullPath(args[0])) { BytesPerSecond = args.Length > 1 ? int.Parse(args[1]) : 0 };
var phone = new Phone();
Console.WriteLine($"Downloads folder: {DownloadService.DownloadsFolder}");
Console.WriteLine(phone.Show());

while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    if (line.Trim() == "") continue;
    Console.WriteLine($"> {line.Trim()}");
    try { Console.WriteLine(phone.Do(line.TrimStart())); }
    catch (Exception e) { Console.WriteLine($"! {e.GetBaseException().Message}"); }
}
return 0;
