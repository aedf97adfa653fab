/*
 * Sends anonymous error reports to the publisher's server while the user allows it. A report holds
 * product, version, the place in the program, the exception's type, its message and the methods on
 * its stack; paths, user and machine names and mail, web and IP addresses are taken out of the
 * message, and nothing identifies the device. Error sends in the background. Crash first keeps the
 * report as a file in the data folder, since the process may end, and a report still lying there
 * is sent at the next Init. Sending never throws; failures are logged.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TextTyper;

internal static class ErrorReport
{
    private static string _url = "", _product = "", _version = "", _dataDir = "";
    private static Func<bool> _enabled = () => false;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Web and mail addresses first, so their parts are not taken for paths or IPs.</summary>
    private static readonly Regex[] Private =
    {
        new(@"\b[a-z][a-z0-9+.-]*://\S+", RegexOptions.IgnoreCase),
        new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+"),
        new(@"\b[a-z]:\\[^\s""'<>|]*", RegexOptions.IgnoreCase),
        new(@"\\\\[^\s""'<>|]+"),
        new(@"(?<![\w.])(/[\w.~-]+){2,}/?"),
        new(@"\b\d{1,3}(\.\d{1,3}){3}\b"),
        new(@"\b[0-9a-f]{1,4}(:[0-9a-f]{0,4}){3,7}\b", RegexOptions.IgnoreCase),
        new(@"\bwww\.[\w-]+(\.[\w-]+)+\S*", RegexOptions.IgnoreCase),
    };

    /// <summary>True once Init got a server address; MainWindow shows the checkbox only then.</summary>
    public static bool Available => _url.Length > 0;

    private static string PendingFile => Path.Combine(_dataDir, "fehlerbericht.json");

    public static void Init(string url, string product, string version, string dataDir, Func<bool> enabled)
    {
        _url = url ?? "";
        _product = product;
        _version = version;
        _dataDir = dataDir;
        _enabled = enabled;
        // Ein beim letzten Absturz gespeicherter Bericht geht jetzt hinaus.
        if (File.Exists(PendingFile))
            Task.Run(SendPending);
    }

    /// <summary>Unbehandelter Fehler: erst als Datei sichern, dann senden.</summary>
    public static void Crash(Exception? ex, string where)
    {
        if (ex is null || !Available || !IsEnabled())
            return;
        try
        {
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(PendingFile, Build(ex, where));
        }
        catch (Exception e)
        {
            Log.Write("Fehlerbericht nicht gesichert: " + e.Message);
        }
        SendPending();
    }

    /// <summary>Behandelter Fehler: im Hintergrund senden.</summary>
    public static void Error(Exception? ex, string where)
    {
        if (ex is null || !Available || !IsEnabled())
            return;
        var body = Build(ex, where);
        Task.Run(() => Send(body));
    }

    private static void SendPending()
    {
        try
        {
            if (Send(File.ReadAllText(PendingFile)))
                File.Delete(PendingFile);
        }
        catch (Exception e)
        {
            Log.Write("Fehlerbericht: " + e.Message);
        }
    }

    private static bool IsEnabled()
    {
        try { return _enabled(); }
        catch { return false; }
    }

    /// <summary>
    /// Asks enabled() again right before sending, so a report is never sent after the user turned
    /// reports off.
    /// </summary>
    private static bool Send(string body)
    {
        if (!IsEnabled())
            return false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            using var response = Http.Send(request);
            if (response.IsSuccessStatusCode)
                return true;
            Log.Write("Fehlerbericht abgelehnt: " + (int)response.StatusCode);
        }
        catch (Exception e)
        {
            Log.Write("Fehlerbericht nicht gesendet: " + e.GetType().Name + " " + Scrub(e.Message));
        }
        return false;
    }

    private static string Build(Exception ex, string where) => JsonSerializer.Serialize(new Dictionary<string, string>
    {
        ["product"] = _product,
        ["version"] = _version,
        ["where"] = where,
        ["type"] = ex.GetType().FullName ?? ex.GetType().Name,
        ["message"] = Scrub(ex.Message),
        // Nur die Methoden auf dem Stapel – ohne Dateinamen und Zeilen.
        ["location"] = string.Join(" < ", new StackTrace(ex, false).GetFrames()
            .Select(f => f.GetMethod()).OfType<System.Reflection.MethodBase>().Take(20)
            .Select(m => m.DeclaringType?.FullName + "." + m.Name)),
    });

    private static string Scrub(string text)
    {
        foreach (var pattern in Private)
            text = pattern.Replace(text, "…");
        // Benutzer- und Computername auch ohne Pfad, etwa in „Zugriff für max verweigert“.
        foreach (var name in new[] { Environment.UserName, Environment.MachineName })
            if (name.Length >= 3)
                text = Regex.Replace(text, Regex.Escape(name), "…", RegexOptions.IgnoreCase);
        return text;
    }
}
