using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace LuckyCharm;

/// Effect sounds, one media player per shot; a finished one-shot closes
/// itself, and looping beds are tracked by name.
public sealed class FxSounds
{
    private readonly List<MediaPlayer> playing = [];
    /// Looping beds (engines) keep their own channel so stopping one
    /// never tears a one-shot sample out from under its own cut.
    private readonly Dictionary<string, MediaPlayer> loops = [];

    /// Resolves the named sounds ahead of their first use.
    public void Prefetch(IEnumerable<string> names)
    {
        foreach (var name in names) Catalog.Sound(name);
    }

    public void Play(string? name, double volume = 0.8, double rate = 1, bool loop = false)
    {
        // Disabled chimes, a null name or an unresolved sound play nothing and track nothing.
        if (name is null || !Chime.Enabled || Catalog.Sound(name) is not { } path) return;
        var player = new MediaPlayer();
        player.Open(new Uri(path));
        // Volume is halved after capping at 1, so the loudest an effect plays is 0.5.
        player.Volume = Math.Min(1, volume) * 0.5;
        player.SpeedRatio = Math.Clamp(rate, 0.5, 2);
        // Looping replays from the start inside MediaEnded; the player is never closed here, so
        // Unloop or StopLoops must release it.
        player.MediaEnded += (_, _) =>
        {
            if (loop)
            {
                player.Position = TimeSpan.Zero;
                player.Play();
                return;
            }
            player.Close();
            playing.Remove(player);
        };
        player.Play();
        // A second Play with loop for the same name overwrites the entry and the earlier player
        // keeps running untracked; Loop calls Unloop first to avoid that.
        if (loop) loops[name] = player;
        else playing.Add(player);
    }

    /// A fresh start for one bed, never two at once.
    public void Loop(string name, double volume)
    {
        Unloop(name);
        Play(name, volume, 1, true);
    }

    public void Unloop(string name)
    {
        if (!loops.Remove(name, out var player)) return;
        player.Stop();
        player.Close();
    }

    public void StopLoops()
    {
        foreach (var player in loops.Values) { player.Stop(); player.Close(); }
        loops.Clear();
    }
}
