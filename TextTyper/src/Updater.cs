/*
 * Checks an update channel for a newer version, downloads the offered setup, verifies it and
 * starts it. The channel comes from the user's update.json, else the installation's
 * installed.json, else a built-in URL, and may be an http(s) URL or a folder path. CheckAsync
 * reads version.json into an UpdateOffer. FetchAsync copies the setup into a temp folder and
 * rejects it unless its SHA-256 and the embedded-key ECDSA signature both match. StartInstaller
 * then runs that verified file with the install directory and source.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TextTyper;

/// <summary>
/// Channel layout (one per folder or URL):
///   &lt;media&gt;\alnolia-texttyper\version.json   {"version","setup","notes"}
///   &lt;media&gt;\alnolia-texttyper\releases\X.Y.Z\setup.exe
/// The source is a UNC path or http(s) URL; relative "setup" paths are
/// relative to it. A update updates ONLY the installation – settings and
/// history stay (they live in %LocalAppData%\ALNOLIATextTyper, see Paths.cs).
/// </summary>
internal sealed class UpdateOffer
{
    /// <summary>
    /// Filled from version.json by CheckAsync; missing keys stay empty strings, and Source keeps
    /// the channel so relative setup paths can be resolved later.
    /// </summary>
    public string Version = "", Setup = "", Notes = "", Sha256 = "", Source = "", Date = "", Sig = "";
}

internal static class Updater
{
    /// <summary>
    /// Part of the signed message, so a signature made for another product does not validate here.
    /// </summary>
    private const string Product = "alnolia-texttyper";

    /// <summary>Server des Herausgebers (Fehlerberichte: ServerUrl + "/report.php").</summary>
    public const string ServerUrl = "https://updates.example";

    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/Xsk2Q8LUMAYDJpc3b3t7bgZMwj3\nL5JsOopWBe30OShS937HR1yhy+ZFxVc5Zyo5E6a3BeD9wX8sHCZF8YoUbA==\n-----END PUBLIC KEY-----";

    /// <summary>Installation directory (host app's lives at InstallDir\App\).</summary>
    public static string InstallRoot =>
        Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('\\')) ?? "";

    private static string InstalledFile => Path.Combine(InstallRoot, "installed.json");
    public static bool IsInstalled => File.Exists(InstalledFile);

    /// <summary>
    /// Returns "" for a null node, a missing key, or a non-string value, since GetValue throws on
    /// those and the catch absorbs it.
    /// </summary>
    private static string ReadString(System.Text.Json.Nodes.JsonNode? n, string key)
    {
        try { return n?[key]?.GetValue<string>() ?? ""; } catch { return ""; }
    }
    private static System.Text.Json.Nodes.JsonNode? Installed()
    {
        // Null when installed.json is missing or invalid, which ReadString then turns into empty strings.
        try { return JsonNode.Parse(File.ReadAllText(InstalledFile)); }
        catch { return null; }
    }

    private static string UpdateFile => Path.Combine(Paths.DataDir, "update.json");

    /// <summary>Update source (UNC folder or http(s) URL): own settings
    /// (update.json, written by SaveSource), installation default as fallback.</summary>
    public static string Source
    {
        get
        {
            try
            {
                // A source saved by the user wins; an empty or unreadable update.json falls
                // through to the installation's value and then to the built-in URL.
                if (File.Exists(UpdateFile))
                {
                    var own = ReadString(JsonNode.Parse(File.ReadAllText(UpdateFile)), "source");
                    if (own.Length > 0) return own;
                }
            }
            catch { }
            var inst = ReadString(Installed(), "UpdateSource");
            return inst.Length > 0 ? inst : "https://updates.example/alnolia-texttyper";
        }
    }

    public static void SaveSource(string source)
    {
        Directory.CreateDirectory(Paths.DataDir);
        // Written as UTF-8 without a byte order mark; a null source is stored as "", which the
        // Source getter treats as unset.
        File.WriteAllText(UpdateFile,
            new JsonObject { ["source"] = (source ?? "").Trim() }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
            new System.Text.UTF8Encoding(false));
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static bool IsHttp(string s) =>
        s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static string Combine(string src, string name) =>
        IsHttp(src) ? src.TrimEnd('/') + "/" + name : Path.Combine(src, name);

    public static async Task<UpdateOffer?> CheckAsync(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        string body = IsHttp(source)
            ? await Http.GetStringAsync(Combine(source, "version.json"))
            : await File.ReadAllTextAsync(Combine(source, "version.json"));
        // Network, file and parse errors propagate to the caller; a body of JSON null gives a null
        // node, and ReadString then yields an offer of empty strings.
        var json = JsonNode.Parse(body)!;
        return new UpdateOffer
        {
            Version = ReadString(json, "version"), Setup = ReadString(json, "setup"), Notes = ReadString(json, "notes"),
            Sha256 = ReadString(json, "sha256"), Date = ReadString(json, "date"), Sig = ReadString(json, "sig"),
            Source = source
        };
    }

    /// <summary>True when the remote version is higher than the local one
    /// (an empty local version counts as 0.0.0).</summary>
    public static bool IsNewer(string remote, string local) =>
        Version.TryParse(remote, out var r)
        && Version.TryParse(string.IsNullOrEmpty(local) ? "0.0.0" : local, out var l)
        && r > l;

    /// <summary>Folder where a setup is downloaded before running.</summary>
    private static string DownloadDir =>
        Path.Combine(Path.GetTempPath(), "RaltaVoUpdate");

    /// <summary>Removes downloaded setups left in DownloadDir by earlier
    /// updates so they do not accumulate forever.</summary>
    public static void CleanupDownloads()
    {
        // Only files directly in the folder are deleted; a file that cannot be deleted, such as a
        // setup still running, is skipped.
        try
        {
            if (!Directory.Exists(DownloadDir)) return;
            foreach (var f in Directory.GetFiles(DownloadDir))
            {
                try { File.Delete(f); } catch { /* best-effort */ }
            }
        }
        catch { /* best-effort */ }
    }

    /// <summary>Fetches the offered setup into the temp folder and verifies the
    /// SHA-256 the offer names (UNC or http(s)). Throws (message also shown to
    /// the user) on a missing or mismatching checksum – never runs an unverified setup.</summary>
    public static async Task<string> FetchAsync(UpdateOffer u)
    {
        if (string.IsNullOrEmpty(u.Setup))
            throw new InvalidOperationException(Lang.T("version.json nennt kein Setup."));
        Directory.CreateDirectory(DownloadDir);
        // Only the file name is kept, after turning slashes into backslashes, so
        // "releases/1.2.3/setup.exe" becomes DownloadDir\setup.exe and overwrites any earlier
        // download of that name.
        string local = Path.Combine(DownloadDir, Path.GetFileName(u.Setup.Replace('/', '\\')));
        // Absolute URLs and rooted paths are used as given; anything else is resolved against the
        // channel the offer came from.
        string src = IsHttp(u.Setup) || Path.IsPathRooted(u.Setup) ? u.Setup : Combine(u.Source, u.Setup);
        if (IsHttp(src))
        {
            using var s = await Http.GetStreamAsync(src);
            using var f = File.Create(local);
            await s.CopyToAsync(f);
        }
        else
        {
            await Task.Run(() => File.Copy(src, local, overwrite: true));
        }

        // Integrity check – stops a compromised or corrupted update source
        // from running something that was not published.
        using (var f = File.OpenRead(local))
        {
            // ToHexString yields uppercase hex, so the comparison ignores case to accept a
            // lowercase checksum; an empty checksum is refused outright.
            string actual = Convert.ToHexString(await SHA256.HashDataAsync(f));
            if (string.IsNullOrEmpty(u.Sha256)
                || !string.Equals(actual, u.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(local); } catch { /* best-effort cleanup */ }
                throw new InvalidOperationException(
                    Lang.T("Die Prüfsumme des Setups stimmt nicht mit version.json überein – Update abgebrochen."));
            }
        }

        // Authenticity check: the offered setup must carry a signature made by
        // the publisher's key (embedded in the app). Keyless build → skipped.
        if (PublicKeyPem.Length > 0 && !SignatureValid(u))
        {
            // The rejected file is removed so it cannot be started later from the download folder.
            try { File.Delete(local); } catch { }
            throw new InvalidOperationException(Lang.T("Das Setup ist nicht vom Hersteller signiert – Update abgebrochen."));
        }

        return local;
    }

    /// <summary>Verifies u.Sig (ECDSA P-256 / SHA-256) over
    /// "product|version|setup|SHA256" with the embedded publisher public key.</summary>
    public static bool SignatureValid(UpdateOffer u)
    {
        try
        {
            if (string.IsNullOrEmpty(u.Sig) || string.IsNullOrEmpty(u.Sha256)) return false;
            // Only the last path segment is signed, e.g. "releases/1.2.3/setup.exe" gives
            // "setup.exe", so one signature holds whether the setup is given relative, rooted or
            // as a URL.
            string fileName = u.Setup.Split('/', '\\')[^1];
            // The checksum is uppercased before building the message, so the signature checks the
            // same bytes whatever case version.json uses.
            var msg = System.Text.Encoding.UTF8.GetBytes($"{Product}|{u.Version}|{fileName}|{u.Sha256.ToUpperInvariant()}");
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicKeyPem);
            // Expects a base64 DER signature; bad base64 or a key import failure throws and is
            // reported as invalid.
            return ecdsa.VerifyData(msg, Convert.FromBase64String(u.Sig), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    public static void StartInstaller(string setup, UpdateOffer u)
    {
        // The install root and source are quoted so paths containing spaces stay single arguments.
        string args = $"/update \"/dir={InstallRoot}\" \"/source={u.Source}\" /lang={Lang.Code}";
        string extra = Environment.GetEnvironmentVariable("DKGTEXTTYPER_UPDATE_SETUPARGS");   // test-only
        if (!string.IsNullOrEmpty(extra)) args += " " + extra;
        Log.Write("Update: starte " + setup + " " + args);
        // With shell execute the shell starts the setup, which allows an elevation prompt; the
        // working directory is the download folder.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup, args)
            { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(setup)! });
    }
}
