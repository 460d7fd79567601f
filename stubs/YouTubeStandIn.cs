// Stand-in for YouTube's servers, for the real YoutubeExplode package (see README.md): a small
// server on 127.0.0.1 that the app reaches through the standard HTTPS_PROXY setting, and trusts
// through a certificate added to this process's root store under $HOME (point HOME at a scratch
// folder first). It serves the videos of a folder that the user names: one folder per
// 11-character video id, holding title.txt, one muxed file per quality named by its label
// (720p.mp4) and one audio file (audio.mp4). An id with no folder is a video that isn't found.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace YouTubeDownloaderApp.Stubs;

public sealed class YouTubeStandIn : IDisposable
{
    private const string Host = "www.youtube.com";
    private readonly string _folder;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly string _visitorData = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    // Above zero, every answer is sent at this rate, so that a cancel can land mid-download.
    public int BytesPerSecond { get; set; }

    public YouTubeStandIn(string folder)
    {
        _folder = folder;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={Host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // A root left by an earlier run that was stopped would be taken for this one.
        store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, $"CN={Host}", false));
        store.Add(X509CertificateLoader.LoadCertificate(created.RawData));

        _listener.Start();
        Environment.SetEnvironmentVariable("HTTPS_PROXY", $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        _ = AcceptAsync();
    }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
        }
        catch (Exception) { } // stopped
    }

    // One proxy connection: CONNECT, then TLS as the host, then HTTP/1.1 requests inside it.
    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var tcp = client.GetStream();
            if (await ReadHeadAsync(tcp) is not { } connect || !connect.StartsWith("CONNECT ")) return;
            await tcp.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
            using var tls = new SslStream(tcp);
            await tls.AuthenticateAsServerAsync(_certificate);

            while (await ReadHeadAsync(tls) is { } head)
            {
                // Bodies are read by Content-Length only, so a chunked request body, which an
                // HTTP/1.1 server must accept, is not decoded here.
                var length = Regex.Match(head, @"content-length:\s*(\d+)", RegexOptions.IgnoreCase).Groups[1].Value;
                var body = new byte[length == "" ? 0 : int.Parse(length)];
                await tls.ReadExactlyAsync(body);
                await AnswerAsync(tls, new Uri($"https://{Host}{head.Split(' ')[1]}"), body);
            }
        }
        catch (Exception) { } // the client went away
    }

    private static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
        {
            if (await stream.ReadAsync(one) == 0) return null;
            head.Append((char)one[0]);
        }
        return head.ToString();
    }

    private async Task AnswerAsync(Stream stream, Uri uri, byte[] body)
    {
        var query = HttpUtility.ParseQueryString(uri.Query);
        // Only these paths are served and the request method is ignored; any other path gets 404,
        // unlike YouTube.
        switch (uri.AbsolutePath)
        {
            case "/watch":
                await SendAsync(stream, 200, Encoding.UTF8.GetBytes(WatchPage(query["v"])));
                break;
            case "/sw.js_data":
                // The visitor data is read at [0][2][0][0][13].
                var blob = new object?[14];
                blob[13] = _visitorData;
                await SendAsync(stream, 200, Encoding.UTF8.GetBytes(")]}'" + JsonSerializer.Serialize(new[] { new object?[] { null, null, new[] { new[] { blob } } } })));
                break;
            case "/youtubei/v1/player":
                var id = JsonDocument.Parse(body).RootElement.GetProperty("videoId").GetString();
                await SendAsync(stream, 200, JsonSerializer.SerializeToUtf8Bytes(Player(id)));
                break;
            case "/videoplayback" when VideoFolder(query["v"]) is { } folder && File.Exists(Path.Combine(folder, query["f"]!)):
                var bytes = await File.ReadAllBytesAsync(Path.Combine(folder, query["f"]!));
                var range = (query["range"] ?? $"0-{bytes.Length - 1}").Split('-').Select(long.Parse).ToArray();
                var to = Math.Min(range[1], bytes.Length - 1);
                await SendAsync(stream, 200, bytes[(int)range[0]..(int)(to + 1)]);
                break;
            default:
                await SendAsync(stream, 404, Array.Empty<byte>());
                break;
        }
    }

    private string? VideoFolder(string? id) =>
        id is { Length: 11 } && Directory.Exists(Path.Combine(_folder, id)) ? Path.Combine(_folder, id) : null;

    // Counts as a watch page by its "player" element; only an available video has og:url.
    private string WatchPage(string? id) => VideoFolder(id) is { } folder
        ? $"<html><head><meta property=\"og:url\" content=\"https://{Host}/watch?v={id}\"><meta itemprop=\"uploadDate\" content=\"{Directory.GetLastWriteTime(folder):yyyy-MM-dd}\"></head><body><div id=\"player\"></div></body></html>"
        : "<html><head></head><body><div id=\"player\"></div></body></html>";

    private object Player(string? id)
    {
        if (VideoFolder(id) is not { } folder)
            return new { playabilityStatus = new { status = "ERROR", reason = "Video unavailable" } };

        var media = Directory.GetFiles(folder).Where(f => Path.GetFileName(f) != "title.txt").Order().ToArray();
        bool IsAudio(string file) => Path.GetFileNameWithoutExtension(file) == "audio";
        object Format(string file, int index)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var container = Path.GetExtension(file).TrimStart('.');
            var length = new FileInfo(file).Length;
            return new
            {
                itag = index + 1,
                url = $"https://{Host}/videoplayback?v={id}&f={Uri.EscapeDataString(Path.GetFileName(file))}",
                mimeType = (IsAudio(file), container) switch
                {
                    (true, "webm") => "audio/webm; codecs=\"opus\"",
                    (true, _) => $"audio/{container}; codecs=\"mp4a.40.2\"",
                    (false, "webm") => "video/webm; codecs=\"vp8, vorbis\"",
                    _ => $"video/{container}; codecs=\"avc1.42001E, mp4a.40.2\""
                },
                bitrate = length * 8,
                contentLength = length.ToString(),
                qualityLabel = IsAudio(file) ? null : name
            };
        }

        return new
        {
            playabilityStatus = new { status = "OK" },
            videoDetails = new
            {
                videoId = id,
                title = File.ReadAllText(Path.Combine(folder, "title.txt")).Trim(),
                author = "VidGo stand-in",
                channelId = "UC" + id + id,
                lengthSeconds = "0",
                shortDescription = "",
                viewCount = "0",
                keywords = Array.Empty<string>(),
                thumbnail = new { thumbnails = Array.Empty<object>() }
            },
            streamingData = new
            {
                formats = media.Where(f => !IsAudio(f)).Select(Format),
                adaptiveFormats = media.Where(IsAudio).Select(Format)
            }
        };
    }

    private async Task SendAsync(Stream stream, int status, byte[] body)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Length: {body.Length}\r\n\r\n"));
        var chunk = BytesPerSecond > 0 ? Math.Max(1, BytesPerSecond / 20) : Math.Max(1, body.Length);
        for (var sent = 0; sent < body.Length; sent += chunk)
        {
            await stream.WriteAsync(body.AsMemory(sent, Math.Min(chunk, body.Length - sent)));
            if (BytesPerSecond > 0) await Task.Delay(50);
        }
    }
}
