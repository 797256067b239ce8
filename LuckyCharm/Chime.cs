/*
 * Plays short synthesized tones by kind. The first request for a kind builds a decaying sum of
 * sine partials, wraps it in memory as a 16-bit mono 44.1 kHz WAV and caches the loaded
 * SoundPlayer, so later requests for that kind reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;

namespace LuckyCharm
{
    /// Sounds synthesized on first use as small WAV buffers and cached per kind. Silent while Enabled
    /// is false.
    public static class Chime
    {
        public static bool Enabled = true;
        static readonly Dictionary<string, SoundPlayer> players = new();

        public static void Play(string kind)
        {
            if (!Enabled) return;
            // Kinds with no case in Make get the default tone and are cached like the rest.
            if (!players.TryGetValue(kind, out var player)) players[kind] = player = Make(kind);
            player.Play();
        }

        static SoundPlayer Make(string kind)
        {
            double[] partials = { 1760, 2790 }; double seconds = 0.22, volume = 0.22;
            switch (kind)
            {
                case "glass": partials = new double[] { 2380, 3610, 5230 }; seconds = 0.7; volume = 0.3; break;
                case "bell":  partials = new double[] { 880, 2213, 3310, 4420 }; seconds = 1.8; volume = 0.25; break;
                case "thud":  partials = new double[] { 118, 176 }; seconds = 0.16; volume = 0.5; break;
            }
            // At the default 0.22 seconds this is 9702 samples.
            int n = (int)(44100 * seconds);
            var pcm = new short[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / 44100.0, v = 0;
                // Partial p is weighted 1/(p+1) and decays by exp(-t(5+2p)/seconds), so higher
                // partials fade sooner. The factor min(1, t*250) then fades the sum in over the
                // first 4 ms.
                for (int p = 0; p < partials.Length; p++)
                    v += Math.Sin(2 * Math.PI * partials[p] * t) * Math.Exp(-t * (5 + p * 2) / seconds) / (p + 1);
                pcm[i] = (short)(Math.Clamp(v * volume * Math.Min(1, t * 250), -1, 1) * 32767);
            }
            var wav = new MemoryStream();
            using (var w = new BinaryWriter(wav, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                // The RIFF size is the 36 header bytes after it plus two bytes per sample.
                w.Write("RIFF"u8);   w.Write(36 + n * 2);
                w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(44100);      w.Write(88200); w.Write((short)2); w.Write((short)16);
                w.Write("data"u8);   w.Write(n * 2);
                foreach (var s in pcm) w.Write(s);
            }
            wav.Position = 0;
            var player = new SoundPlayer(wav);
            player.Load();
            return player;
        }
    }
}
