/*
 * Tests of the app's logic that runs without WPF, WinForms or WinRT: update check and download,
 * settings, language, the OCR text rules and error reports. The data folder is redirected to a
 * temporary one through DKGTEXTTYPER_DATADIR; the tests share it and Lang, so they run one after
 * the other.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TextTyper.Tests;

public class AppTests
{
    static readonly string Data = Path.Combine(Path.GetTempPath(), "texttyper-test-" + Guid.NewGuid().ToString("N"));

    static AppTests() => Environment.SetEnvironmentVariable("DKGTEXTTYPER_DATADIR", Data);

    static string NewDir()
    {
        var dir = Path.Combine(Data, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task UpdateCheckReadsTheChannel()
    {
        var channel = NewDir();
        File.WriteAllText(Path.Combine(channel, "version.json"),
            """{"version":"2.0.0","setup":"releases/2.0.0/setup.exe","notes":"Neu","sha256":"AB","date":"2026-12-01","sig":"c2ln"}""");
        var offer = await Updater.CheckAsync(channel);
        Assert.NotNull(offer);
        Assert.Equal(("2.0.0", "releases/2.0.0/setup.exe", "Neu", "AB", "2026-12-01", "c2ln", channel),
            (offer.Version, offer.Setup, offer.Notes, offer.Sha256, offer.Date, offer.Sig, offer.Source));

        Assert.True(Updater.IsNewer("2.0.0", "1.9.9"));
        Assert.False(Updater.IsNewer("2.0.0", "2.0.0"));
        Assert.False(Updater.IsNewer("1.0.0", "2.0.0"));
        Assert.True(Updater.IsNewer("0.0.1", ""));
    }

    [Fact]
    public async Task DownloadRefusesUnverifiedSetups()
    {
        var channel = NewDir();
        var bytes = Encoding.UTF8.GetBytes("kein echtes Setup");
        File.WriteAllBytes(Path.Combine(channel, "setup.exe"), bytes);
        var download = Path.Combine(Path.GetTempPath(), "RaltaVoUpdate", "setup.exe");
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.FetchAsync(new UpdateOffer { Source = channel, Sha256 = sha }));
        var wrongSum = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Updater.FetchAsync(new UpdateOffer { Version = "2.0.0", Setup = "setup.exe", Source = channel, Sha256 = new string('0', 64) }));
        Assert.Contains("Prüfsumme", wrongSum.Message);
        Assert.False(File.Exists(download));
        // Richtige Prüfsumme, aber keine gültige Unterschrift des Herausgebers.
        var unsigned = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Updater.FetchAsync(new UpdateOffer { Version = "2.0.0", Setup = "setup.exe", Source = channel, Sha256 = sha, Sig = "MEUCIQ==" }));
        Assert.Contains("signiert", unsigned.Message);
        Assert.False(File.Exists(download));

        Updater.SaveSource("  https://updates.example/kanal  ");
        Assert.Equal("https://updates.example/kanal", Updater.Source);
    }

    [Fact]
    public void SettingsRoundTripAndBrokenFile()
    {
        var s = new Settings { Language = "en", CharDelayMs = 35, HotkeyOcr = "Ctrl+Alt+O", PressEnter = true };
        s.Save();
        var loaded = Settings.Load();
        Assert.Equal(("en", 35, "Ctrl+Alt+O", true), (loaded.Language, loaded.CharDelayMs, loaded.HotkeyOcr, loaded.PressEnter));

        File.WriteAllText(Path.Combine(Data, "settings.json"), "{ kaputt");
        var fallback = Settings.Load();
        Assert.Equal(new Settings().CharDelayMs, fallback.CharDelayMs);
        Assert.Equal("auto", fallback.Language);
    }

    [Fact]
    public void EnglishTexts()
    {
        Environment.SetEnvironmentVariable("DKGTEXTTYPER_LANG", "en");
        try
        {
            Lang.Init("de");
            Assert.True(Lang.English);
            Assert.Equal("  Ready ", Lang.T("  Bereit "));
            Assert.Equal("1 character typed", Lang.F("{0} Zeichen eingetippt", 1));
            Assert.Equal("11 characters typed", Lang.F("{0} Zeichen eingetippt", 11));
            Assert.Equal("Ganz neuer Text", Lang.T("Ganz neuer Text"));
            Assert.Equal("en", Lang.Resolve(" EN "));
            Assert.Equal("de", Lang.Resolve("de"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DKGTEXTTYPER_LANG", "de");
            Lang.Init("de");
        }
    }

    [Fact]
    public void OcrTextRules()
    {
        Assert.Equal(50, ScreenOcr.Accuracy("kitten", "sitting"));
        Assert.Equal(100, ScreenOcr.Accuracy("", ""));
        var hint = ScreenOcr.AmbiguousHint("v2.0");
        Assert.Contains("0/O/o", hint);
        Assert.Contains("Z/2", hint);
        Assert.Contains("v", hint);
        Assert.Null(ScreenOcr.AmbiguousHint("abc"));
        Assert.Equal("abc", ScreenOcr.RemoveSpaces("a b\u00A0c"));
        var flat = ScreenOcr.Resize(Enumerable.Repeat((byte)128, 3 * 2).ToArray(), 3, 2, 7, 5);
        Assert.Equal(35, flat.Length);
        Assert.All(flat, v => Assert.Equal(128, v));
    }

    [Fact]
    public async Task ErrorReportsOnlyWhileEnabledAndWithoutPaths()
    {
        using var server = new ReportServer();
        ErrorReport.Init(server.Url, "alnolia-texttyper", "1.1.0", NewDir(), () => false);
        ErrorReport.Error(new InvalidOperationException("aus"), "Test");
        Assert.Null(await server.NextAsync(TimeSpan.FromSeconds(1)));

        ErrorReport.Init(server.Url, "alnolia-texttyper", "1.1.0", NewDir(), () => true);
        Assert.True(ErrorReport.Available);
        ErrorReport.Error(new IOException(@"Kein Zugriff auf C:\Users\max\Geheim\kennwort.txt von max@mail.example"), "Update installieren");
        var body = await server.NextAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(body);
        Assert.Contains("System.IO.IOException", body);
        Assert.Contains("Update installieren", body);
        Assert.Contains("alnolia-texttyper", body);
        Assert.DoesNotContain("kennwort.txt", body);
        Assert.DoesNotContain("Users", body);
        Assert.DoesNotContain("mail.example", body);
    }

    [Fact]
    public async Task CrashReportIsKeptUntilSent()
    {
        var dir = NewDir();
        using var server = new ReportServer();
        // Niemand hört auf dieser Adresse: der Bericht bleibt als Datei liegen.
        ErrorReport.Init(ReportServer.FreeUrl(), "alnolia-texttyper", "1.1.0", dir, () => true);
        ErrorReport.Crash(new NullReferenceException(), "Programm");
        Assert.Single(Directory.GetFiles(dir));

        ErrorReport.Init(server.Url, "alnolia-texttyper", "1.1.0", dir, () => true);
        var body = await server.NextAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("System.NullReferenceException", body);
        for (int i = 0; i < 50 && Directory.GetFiles(dir).Length > 0; i++) await Task.Delay(100);
        Assert.Empty(Directory.GetFiles(dir));
    }

    /// <summary>Ein Empfänger für Fehlerberichte auf 127.0.0.1.</summary>
    sealed class ReportServer : IDisposable
    {
        readonly HttpListener _listener = new();
        /// <summary>Eine nach Ablauf der Wartezeit noch offene Annahme bekommt die nächste Anfrage.</summary>
        Task<HttpListenerContext>? _next;
        public string Url { get; }

        public ReportServer()
        {
            Url = FreeUrl();
            _listener.Prefixes.Add(Url.Replace("report.php", ""));
            _listener.Start();
        }

        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/report.php";
        }

        public async Task<string?> NextAsync(TimeSpan wait)
        {
            var next = _next ??= _listener.GetContextAsync();
            if (await Task.WhenAny(next, Task.Delay(wait)) != next) return null;
            _next = null;
            var ctx = await next;
            using var reader = new StreamReader(ctx.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
            return body;
        }

        public void Dispose() => _listener.Close();
    }
}
