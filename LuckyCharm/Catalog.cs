/*
 * Keeps the app's charm catalog in memory, loading a saved copy from the user data directory or
 * else the bundled catalog.json, and swapping it when Refresh fetches different text from the
 * server. Art, sound and cord-bead paths go through Local, which returns whatever matching file is
 * already on disk and starts a background Download for anything missing. Download checks each
 * file's name against its content hash, writes it through a .part file and raises Arrived so
 * callers can ask again. Changed fires after a new catalog is adopted. Images are judged usable
 * when their top or bottom row has a pixel with alpha below 128.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LuckyCharm;

public record BeadCord(string id, string name, string art, double bead, double gap,
                       string thread, string spacer, string fallback);

public record Drop(string id, string title, string accent, string text,
                   List<string> featured, List<string> charms);

/// <summary>
/// Parse only requires collections and charms, so cords and sounds may be null and are read with
/// null checks.
/// </summary>
public record CatalogFile(List<List<string>> collections, List<CharmDefinition> charms,
                          List<BeadCord> cords, Drop drop,
                          Dictionary<string, string>? sounds = null);

public static class Catalog
{
    // Everything that can change, and does, lives here: which charms exist, where each one
    // comes from, what a cord is made of, what a Drop looks like, and what every sound is.
    static CatalogFile Load()
    {
        // A missing or unreadable saved copy, or one that Parse rejects, falls through to the
        // bundled file.
        try
        {
            var saved = Parse(File.ReadAllText(SavedPath));
            if (saved != null) return saved;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // The bundled file is the last resort, so failing here throws and Current is never left
        // null.
        return Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")))
            ?? throw new InvalidDataException("The bundled catalog.json is invalid");
    }

    static string SavedPath => Path.Combine(Model.DirectoryPath, "catalog.json");

    public static CatalogFile? Parse(string json)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<CatalogFile>(json);
            // Text like {"collections":[],"charms":[]} parses but returns null because there are
            // no charms.
            return parsed?.charms is { Count: > 0 } && parsed.collections != null ? parsed : null;
        }
        catch (JsonException) { return null; }
    }

    public static CatalogFile Current { get; private set; } = Load();

    /// <summary>
    /// Only two-element collections count, read as (id, label); OrderBy is stable and false sorts
    /// first, so "Personal" moves to the end and the rest keep file order.
    /// </summary>
    public static List<(string id, string label)> Drawers =>
        Current.collections.Where(c => c.Count == 2)
               .Select(c => (c[0], c[1]))
               .OrderBy(c => c.Item1 == "Personal").ToList();

    public static BeadCord? Cord(string id) => Current.cords?.FirstOrDefault(c => c.id == id);

    public const string Server = "https://luckycharm-charms.example/";

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public static event Action? Changed;

    public static async Task Refresh()
    {
        try
        {
            var json = await http.GetStringAsync(Server + "catalog.json");
            // Identical text to the saved copy means nothing changed, so no event is raised and
            // nothing is rewritten.
            try { if (File.ReadAllText(SavedPath) == json) return; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            var parsed = Parse(json);
            if (parsed == null) return;

            Current = parsed;
            // Writing to a .tmp file and moving it over the saved copy means Load never reads a
            // half-written catalog.
            File.WriteAllText(SavedPath + ".tmp", json);
            File.Move(SavedPath + ".tmp", SavedPath, true);
            Changed?.Invoke();

            // Calling Bead for each cord starts downloads of any cord art that is not on disk yet.
            foreach (var cord in parsed.cords ?? []) Bead(cord);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                     or IOException or UnauthorizedAccessException) { }
    }

    public static string? Art(CharmDefinition charm)
    {
        if (charm.assetName == null) return null;

        // Art bundled in the app's own Charms folder wins over anything downloaded.
        var saved = Path.Combine(AppContext.BaseDirectory, "Charms", charm.assetName + ".png");
        if (File.Exists(saved)) return saved;

        if (charm.art != null) return Local("art", "Charms", charm.art, charm.assetName);

        return null;
    }

    static bool? webpAlpha;

    public static string? Sound(string name) =>
        Current.sounds is { } names && names.TryGetValue(name, out var art)
            ? Local("sounds", "Sounds", art, name) : null;

    public static string? Bead(BeadCord cord) =>
        cord.art != null ? Local("cords", "Cords", cord.art, cord.id) : null;

    public static string Website = "https://luckycharm.example/";

    /// <summary>
    /// Looks in the data directory's kind folder for art plus ".png" first, which is the website
    /// fallback that Download writes, then for art itself.
    /// </summary>
    static string? Local(string remote, string kind, string art, string name)
    {
        string dir = Path.Combine(Model.DirectoryPath, kind);
        string file = Path.Combine(dir, art);
        if (File.Exists(file + ".png")) return file + ".png";

        if (File.Exists(file))
        {
            // Sounds are returned as they are; an image is kept only if WebpKeepsAlpha passes, and
            // otherwise is deleted so it gets fetched again.
            if (remote == "sounds" || WebpKeepsAlpha(file)) return file;
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Download runs in the background, so this returns another file for the same name if one
        // exists, otherwise null until Arrived fires.
        Download(remote, dir, art, name);
        // A file still being downloaded is not mistaken for one that is here.
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, name + ".*").FirstOrDefault(f => !f.EndsWith(".part"))
            : null;
    }

    static readonly HashSet<string> fetching = [];
    static readonly Dictionary<string, DateTime> failed = [];
    public static event Action? Arrived;

    static async void Download(string remote, string dir, string art, string name)
    {
        // A failed art name is skipped until its retry time, and one already being fetched is not
        // started twice.
        if (failed.TryGetValue(art, out var until) && DateTime.UtcNow < until) return;
        if (!fetching.Add(art)) return;
        try
        {
            var bytes = await http.GetByteArrayAsync(Server + remote + "/" + art);
            // The name carries the start of the SHA-256 of its bytes.
            if (art != name + "." + Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant()
                          + Path.GetExtension(art))
                throw new InvalidDataException(art);

            string file = Path.Combine(dir, art);
            // Charm art that does not decode with a transparent background is taken from the website instead.
            if (remote != "sounds" && !Decodes(bytes))
            {
                // Cord art that fails the check is never tried again this session; charm art is
                // instead fetched as a PNG from the website under the same name.
                if (remote != "art") { failed[art] = DateTime.MaxValue; return; }
                bytes = await http.GetByteArrayAsync(Website + "charms/" + name + ".png");
                file += ".png";
            }

            Directory.CreateDirectory(dir);
            // Every older file for this name is deleted first, so Local finds only the new one.
            foreach (var other in Directory.EnumerateFiles(dir, name + ".*")) File.Delete(other);
            await File.WriteAllBytesAsync(file + ".part", bytes);
            File.Move(file + ".part", file, true);
            Arrived?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                     or IOException or InvalidDataException
                                     or UnauthorizedAccessException)
        {
            // Other failures retry after a minute.
            failed[art] = DateTime.UtcNow.AddMinutes(1);
        }
        finally { fetching.Remove(art); }
    }

    static bool WebpKeepsAlpha(string file)
    {
        // The first readable file's result is kept in webpAlpha and used for every later call.
        if (!webpAlpha.HasValue)
        {
            // A file that cannot be read is kept.
            try { webpAlpha = Decodes(File.ReadAllBytes(file)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
        }
        return webpAlpha == true;
    }

    static bool Decodes(byte[] bytes)
    {
        try
        {
            return Transparent(BitmapDecoder.Create(new MemoryStream(bytes),
                                                    BitmapCreateOptions.None,
                                                    BitmapCacheOption.OnLoad).Frames[0]);
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException
                                  or ArgumentException or InvalidOperationException
                                  or System.Runtime.InteropServices.COMException) { return false; }
    }

    public static bool Transparent(BitmapSource image)
    {
        var pixels = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int width = pixels.PixelWidth, height = pixels.PixelHeight;
        var row = new byte[width * 4];

        // A charm's top and bottom rows are the background it was cut from.
        foreach (int y in (height == 1) ? new[] { 0 } : new[] { 0, height - 1 })
        {
            pixels.CopyPixels(new Int32Rect(0, y, width, 1), row, width * 4, 0);
            for (int i = 3; i < row.Length; i += 4)
                if (row[i] < 128) return true;
        }
        return false;
    }

    // Decode at the pixel height the window draws (0 keeps the file's own size).
    public static BitmapImage? Decode(string path, int pixels = 0)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            // Setting only the height lets WPF scale the width to keep the aspect ratio; OnLoad
            // and Freeze leave the file unlocked and the image usable from other threads.
            if (pixels > 0) image.DecodePixelHeight = pixels;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException
                                  or ArgumentException) { return null; }
    }
}
