/*
 * Checks an https feed for a newer Windows release and for news, and installs a release by
 * downloading it, verifying its SHA-256, starting the installer silently and calling quit. Install
 * acts only on the Available release that a successful Check stored, so Check has to run first.
 * Notify fires once per distinct release version or news id, because First records each shown
 * value in a text file under the given directory and so survives restarts.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;

namespace LuckyCharm;

public record Release(string version, string url, string sha256, string? notes = null);

public record News(string id, string title, string body, string? url = null);

public record Feed(Release? windows, News? news);

public sealed class Updates
{
    /// <summary>
    /// With no entry assembly version this falls back to 0.0.0, so any parseable feed version above
    /// it counts as newer.
    /// </summary>
    public static readonly Version Current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
    private readonly Uri? feed;
    private readonly string directory;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public Release? Available { get; private set; }

    public bool Installing { get; private set; }

    public event Action<string, string, string>? Notify;

    public Updates(string website, string directory)
    {
        this.directory = directory;
        // Only an absolute https address yields a feed; otherwise feed stays null and Check never
        // goes online.
        if (Uri.TryCreate(website, UriKind.Absolute, out Uri? site) && site.Scheme == "https")
        {
            this.feed = new Uri(site, "/updates.json");
        }
    }

    // Compare major, minor and build only; the fourth part of the version is ignored.
    public static bool IsNewer(string version, Version current) =>
        Version.TryParse(version, out Version? latest) && Patch(latest) > Patch(current);

    private static Version Patch(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    public async Task<bool> Check()
    {
        if (this.feed == null)
        {
            return this.Available != null;
        }

        try
        {
            // A stale copy can live in a cache along the way, so revalidate every time.
            using HttpRequestMessage request = new(HttpMethod.Get, this.feed);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            using HttpResponseMessage response = await http.SendAsync(request, timeout.Token);
            Feed? feed = await response.Content.ReadFromJsonAsync<Feed>(timeout.Token);
            Release? release = feed?.windows;
            // Sixty-four characters is the hex length of a SHA-256 digest; Install compares the
            // download against it.
            if (release != null && release.url.StartsWith("https://") && release.sha256.Length == 64 && IsNewer(release.version, Current))
            {
                this.Available = release;
                // Available is set on every check, but the notice appears only for a version not
                // stored before, so dismissing it still leaves the update installable.
                if (this.First("notified-version.txt", release.version))
                {
                    this.Notify?.Invoke($"Lucky Charm {release.version} is ready",
                        string.IsNullOrEmpty(release.notes) ? "Click to update. Your charms and settings stay as they are." : release.notes, "");
                }
            }

            News? news = feed?.news;
            if (news != null && this.First("seen-news.txt", news.id))
            {
                // The third argument is a link for the notice; release notices pass an empty
                // string.
                this.Notify?.Invoke(news.title, news.body, news.url!);
            }
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or NotSupportedException or IOException)
        {
            // No connectivity, a malformed feed, or a file we could not store: nothing to offer until the next check.
        }

        return this.Available != null;
    }

    public async Task Install(Action quit)
    {
        Release? release = this.Available;
        // The Installing flag keeps a second call from starting another download while one is
        // running.
        if (release == null || this.Installing)
        {
            return;
        }

        this.Installing = true;
        try
        {
            byte[] bytes = await http.GetByteArrayAsync(release.url);
            // Convert.ToHexString gives uppercase hex, so the case-insensitive comparison also
            // accepts a lowercase hash from the feed.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException();
            }

            string path = Path.Combine(Path.GetTempPath(), $"Lucky-Charm-{release.version}-Setup.exe");
            await File.WriteAllBytesAsync(path, bytes);
            Process.Start(new ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
            quit();
        }
        catch (Exception)
        {
            // Verification, download, or launch failed: open the download link in the browser and leave the install to the user.
            Open(release.url);
        }
        finally
        {
            this.Installing = false;
        }
    }

    public static void Open(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? link) && link.Scheme == "https")
        {
            Process.Start(new ProcessStartInfo(link.ToString()) { UseShellExecute = true });
        }
    }

    // True when the value differs from the one last stored in the file, which it then remembers.
    private bool First(string file, string value)
    {
        string path = Path.Combine(this.directory, file);
        try
        {
            // A missing file or a different stored value counts as first; the new value is written
            // before returning true.
            if (File.Exists(path) && File.ReadAllText(path) == value)
            {
                return false;
            }

            Directory.CreateDirectory(this.directory);
            File.WriteAllText(path, value);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read or written suppresses the notice instead of repeating it
            // on each check.
            return false;
        }
    }
}
