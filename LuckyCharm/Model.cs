using System.Globalization;
using System.IO;
using System.Text.Json;

namespace LuckyCharm;

public sealed class Model
{
    public static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LuckyCharm");

    /// What should be wearing.
    public Design Design { get; private set; } = new Design();
    /// The full catalogue, as downloaded.
    public List<CharmDefinition> Catalog => LuckyCharm.Catalog.Current.charms;

    /// <summary>
    /// Colors and ColorNames pair up by index and must stay the same length and order.
    /// </summary>
    public static readonly string[] Colors = ["#b39866", "#bd5a43", "#426552", "#426f82", "#383b38", "#a46a7d"];
    public static readonly string[] ColorNames = ["Honey", "Coral", "Forest", "Ocean", "Charcoal", "Rose"];
    public static readonly string[] CordStyles = ["silk", "chain", "kalava", "leather"];
    public static readonly string[] CordStyleNames = ["Silk braid", "Gold bead chain", "Red kalava thread", "Leather lace"];
    /// <summary>
    /// The built-in cord styles come first, followed by any the catalogue adds; Sanitize accepts
    /// both kinds.
    /// </summary>
    public static (string id, string label)[] Cords => CordStyles.Zip(CordStyleNames).Concat((LuckyCharm.Catalog.Current.cords ?? []).Select(c => (c.id, c.name))).ToArray();

    public List<Preset> Presets { get; private set; } = [];

    /// Where along the screen the thread hangs, as a fraction of its width.
    public double Anchor { get; set; } = 0.76;

    public bool Visible { get; set; } = true;

    public bool Sound { get; set; } = true;

    /// How many eyes Daruma's face has — 0 blind, 1 one, 2 both.
    public int DarumaEyes { get; set; }

    public int ColorCycle { get; set; }

    public Design? Undo { get; private set; }

    public event Action? Changed;

    public Model()
    {
        Directory.CreateDirectory(DirectoryPath);
        // This is checked before anything can call Save, because Save creates the file and would
        // hide a first launch.
        var fresh = !File.Exists(Path.Combine(DirectoryPath, "settings.json"));
        try
        {
            var store = JsonSerializer.Deserialize<Saved>(File.ReadAllText(Path.Combine(DirectoryPath, "settings.json")));
            if (store is not null)
            {
                Design = Sanitize(store.Design ?? new Design());
                // Take(3) matches the limit in SavePreset, so a hand-edited file can't hold more
                // presets than the app allows.
                Presets = (store.Presets ?? []).Where(p => p is not null && p.Design is not null).Take(3).Select(p => p with { Design = Sanitize(p.Design) }).ToList();
                DarumaEyes = Math.Clamp(store.DarumaEyes, 0, 2);
                ColorCycle = Math.Clamp(store.ColorCycle, 0, 6);
                // A non-finite value from the file falls back to the default instead of going
                // through the clamp.
                Anchor = double.IsFinite(store.Anchor) ? Math.Clamp(store.Anchor, 0.08, 0.92) : 0.76;
                Visible = store.Visible;
                Sound = store.Sound;
                DropSeen = store.DropSeen;
                DropSeenAt = store.DropSeenAt;
                DropOpened = store.DropOpened ?? [];
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException) { }
        // First launch: anything already out is in the past, not news.
        if (fresh && LuckyCharm.Catalog.Current.drop is { } drop)
        {
            // On first launch the current drop is marked seen without a time, so NewCharms stays
            // empty because DropSeenAt is 0.
            DropSeen = drop.id;
            Save();
        }
    }

    // --- the drop ---
    // A months-old upgrade isn't news; "new!" says come and see, so it stands
    // down after a fortnight.
    private static readonly long NewFor = 14L * 24 * 3600 * 1000;

    /// The drop id last acknowledged.
    public string? DropSeen { get; private set; }
    public long DropSeenAt { get; private set; }

    public bool DropUnseen => LuckyCharm.Catalog.Current.drop is { } d && DropSeen != d.id;

    // --- how new is told, once it has been seen ---
    // The charms and drawers already opened since the drop was seen.
    public List<string> DropOpened { get; private set; } = [];
    public event Action? DropChanged;

    public void SeeDrop()
    {
        if (LuckyCharm.Catalog.Current.drop is not { } drop)
            return;
        DropSeen = drop.id;
        DropSeenAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A new drop starts with nothing opened.
        DropOpened = [];
        Save();
        DropChanged?.Invoke();
    }

    /// <summary>
    /// New charms are shown only once the drop has been seen and for 14 days after that
    /// (1,209,600,000 ms), minus those already opened.
    /// </summary>
    public HashSet<string> NewCharms() => LuckyCharm.Catalog.Current.drop is { } d && !DropUnseen
        && DropSeenAt is var t && t > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() <= t + NewFor
            ? [.. d.charms.Except(DropOpened)]
            : [];

    /// <summary>
    /// A drawer counts as new when it holds a charm that is still new and has not been opened
    /// itself.
    /// </summary>
    public HashSet<string> NewDrawers() => NewCharms() is { } fresh
        ? [.. Catalog.Where(c => fresh.Contains(c.id)).Select(c => c.collection).Except(DropOpened)]
        : [];

    public void OpenInDrop(string key)
    {
        // Only keys that are currently new are recorded, which keeps DropOpened limited to this
        // drop's charms and drawers.
        if (!NewCharms().Contains(key) && !NewDrawers().Contains(key))
            return;
        DropOpened.Add(key);
        Save();
        DropChanged?.Invoke();
    }

    private record Saved(Design Design, List<Preset> Presets, int DarumaEyes, int ColorCycle,
        double Anchor, bool Visible, bool Sound = true, string? DropSeen = null, long DropSeenAt = 0, List<string>? DropOpened = null);

    /// An edit is any change of the whole design: keep what it was so it can be
    /// put back, and say so.
    public void Edit(Design next)
    {
        next = Sanitize(next);
        // Design is compared by value, so an edit that changes nothing leaves the stored Undo step
        // alone and skips the save.
        if (next == Design)
            return;
        Undo = Design;
        Design = next;
        Save();
        Changed?.Invoke();
    }

    public void MoveAnchor(double value)
    {
        Anchor = Math.Clamp(value, 0.08, 0.92);
        Save();
        Changed?.Invoke();
    }

    public void ShowCharm(bool visible)
    {
        Visible = visible;
        Save();
        Changed?.Invoke();
    }

    public void UndoLast()
    {
        if (Undo is null)
            return;
        Edit(Undo);
        // Edit has just stored the design being undone as the new Undo; clearing it keeps undo to
        // one step, so a second UndoLast does nothing instead of swapping back.
        Undo = null;
    }

    public void Save()
    {
        var path = Path.Combine(DirectoryPath, "settings.json");
        try
        {
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new Saved(Design, Presets, DarumaEyes, ColorCycle, Anchor, Visible, Sound, DropSeen, DropSeenAt, DropOpened)));
            // Writing to a side file and then moving it over means a failed or interrupted write
            // leaves the previous settings intact instead of a half-written file.
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void SavePreset(string name)
    {
        if (Presets.Count >= 3)
            return;
        Presets.Add(new(name.Length > 32 ? name[..32] : name, Design));
        Save();
    }

    /// The chosen photo, re-encoded to a bounded PNG; its id.
    public string ImportPhoto(string path)
    {
        // Bound the read before anything decodes it.
        if (new FileInfo(path).Length > 10 * 1024 * 1024)
            throw new InvalidDataException("Choose a JPEG or PNG under 10 MB.");
        using var stream = File.OpenRead(path);
        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
            stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
            System.Windows.Media.Imaging.BitmapCacheOption.None);
        // Only PNG and JPEG decoders are accepted, whatever the file extension says.
        if (decoder is not (System.Windows.Media.Imaging.PngBitmapDecoder or System.Windows.Media.Imaging.JpegBitmapDecoder))
            throw new InvalidDataException("Choose a JPEG or PNG.");
        var frame = decoder.Frames[0];
        // The cast to long keeps the product from overflowing int. For example, 6000 × 4000 is
        // exactly 24,000,000 and still passes.
        if ((long)frame.PixelWidth * frame.PixelHeight > 24_000_000)
            throw new InvalidDataException("Choose a photo below 24 megapixels.");
        System.Windows.Media.Imaging.BitmapSource source = frame;
        // Phones save photos still pointing one way with a note saying how to
        // turn them; strip the note so nothing upstream turns the pixels again.
        if (frame.Metadata is System.Windows.Media.Imaging.BitmapMetadata info)
        {
            object? value = null;
            // The camera roll records its orientation sometimes as a nested
            // metadata block rather than bare numbers; a file with that shape
            // should import, not throw.
            try { value = info.GetQuery("/app1/ifd/{ushort=274}"); }
            catch (NotSupportedException) { }
            if (value is ushort orientation)
            {
                var turn = new System.Windows.Media.TransformGroup();
                // EXIF orientations 2, 4, 5 and 7 are the mirrored ones; the mirror is added
                // before the rotation.
                if (orientation is 2 or 4 or 5 or 7)
                    turn.Children.Add(new System.Windows.Media.ScaleTransform(-1, 1));
                var quarters = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
                if (quarters != 0)
                    turn.Children.Add(new System.Windows.Media.RotateTransform(quarters));
                if (turn.Children.Count > 0)
                    source = new System.Windows.Media.Imaging.TransformedBitmap(source, turn);
            }
        }
        // Scale anything over 1600 px on its long side down to that.
        if (Math.Max(frame.PixelWidth, frame.PixelHeight) > 1600)
        {
            // For example, a 4000 × 3000 photo gives a scale of 0.4 and ends up 1600 × 1200. The
            // scale is uniform, so it works the same whether or not the photo was turned above.
            var scale = 1600d / Math.Max(frame.PixelWidth, frame.PixelHeight);
            source = new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
        }
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        // A fresh GUID is used so an import never overwrites an earlier photo.
        var id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.Combine(DirectoryPath, "Photos"));
        using Stream s = File.Create(Path.Combine(DirectoryPath, "Photos", id + ".png"));
        encoder.Save(s);
        return id;
    }

    /// Only what the catalogue knows, and no more than 3 characters.
    public Design Sanitize(Design d)
    {
        // The checks work on a copy, so the design the caller passed in is never changed.
        return d with
        {
            Charm = Catalog.Any(c => c.id == d.Charm) ? d.Charm : "nazar",
            Cord = Colors.Contains(d.Cord) ? d.Cord : Colors[0],
            CordStyle = CordStyles.Contains(d.CordStyle) || LuckyCharm.Catalog.Cord(d.CordStyle) is not null ? d.CordStyle : "silk",
            Size = double.IsFinite(d.Size) ? Math.Clamp(d.Size, 90, 190) : 148,
            Length = double.IsFinite(d.Length) ? Math.Clamp(d.Length, 140, 380) : 248,
            // The tag is cut by text element rather than by char, so an emoji made of several code
            // points still counts as one of the 3.
            Tag = string.Concat(StringInfo.GetTextElementEnumerator(d.Tag ?? "").AsElements().Take(3)),
            // A photo must be a GUID, which is how ImportPhoto names its files.
            Photo = Guid.TryParse(d.Photo, out _) ? d.Photo : null,
            Shape = new[] { "round", "heart", "cutout" }.Contains(d.Shape) ? d.Shape! : "round",
            Zoom = double.IsFinite(d.Zoom) ? Math.Clamp(d.Zoom, 1, 3) : 1,
            CropX = double.IsFinite(d.CropX) ? Math.Clamp(d.CropX, 0, 1) : 0.5,
            CropY = double.IsFinite(d.CropY) ? Math.Clamp(d.CropY, 0, 1) : 0.5,
        };
    }
}

static class TextElements
{
    public static IEnumerable<string> AsElements(this TextElementEnumerator enumerator)
    {
        while (enumerator.MoveNext())
            yield return enumerator.GetTextElement();
    }
}
