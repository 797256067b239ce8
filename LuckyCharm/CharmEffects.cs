using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace LuckyCharm
{
    /// The charm's effects: a show, its ambience and their sounds, read from the fx document of the
    /// charm file.
    public sealed class CharmEffects
    {
        string fxText;
        public JsonElement? Fx { get; private set; }
        public readonly FxShow Show;
        public readonly FxSounds Sounds = new();
        public readonly CharmAmbience Ambience = new();

        public CharmEffects(Physics physics, Func<double, double, Point> artPoint)
        {
            Show = new FxShow(Sounds)
            {
                ArtPoint  = artPoint,
                Size      = () => physics.Size,
                Kick      = (vx, vy, spin, twist, away) =>
                {
                    // When the kick is marked away and the body sits at or right of its anchor,
                    // the horizontal push and the spin flip sign, so the kick points away from the
                    // anchor side.
                    double mirror = away && physics.Center.X >= physics.AnchorX ? -1 : 1;
                    physics.Impulse(vx * mirror, vy, spin * mirror, twist);
                },
            };
            Ambience.ScreenPoint = artPoint;
            Ambience.Angle       = () => physics.Angle;
            Ambience.Size        = () => physics.Size;
            Ambience.ToBody = p =>
            {
                // This rotates the screen offset from the body centre by minus Angle, giving a
                // point in the body's own unturned frame.
                double dx = p.X - physics.Center.X, dy = p.Y - physics.Center.Y;
                double c = Math.Cos(physics.Angle),  s = Math.Sin(physics.Angle);
                return new Point(dx * c + dy * s, -dx * s + dy * c);
            };
            Ambience.Kick = (vx, vy, spin) => physics.Impulse(vx, vy, spin, 0);
            Ambience.Sound = (name, v, r) => Sounds.Play(name, v, r, false);
        }

        /// Reads whatever effects the charm file carries and prefetches their sounds. Nothing changes when
        /// the fx document is the same as before.
        public void SetCharm(CharmDefinition charm)
        {
            var fx    = FxData.Usable(charm.fx);
            var text  = fx?.GetRawText();
            // Only the raw JSON text is compared, so two charms with equal fx documents, or two
            // with none, leave the running show and ambience untouched.
            if (text == fxText) return;
            fxText = text;
            Fx = fx;
            // The old show is stopped before the ambience switches, so nothing from the previous
            // charm keeps running against the new effects.
            Show.Stop();
            Ambience.SetCharm(fx);
            // The chime is always prefetched, plus every sound the fx document names.
            var names = new HashSet<string> { "chime" };
            FxData.SoundsIn(fx, names);
            // A show uses these built-in sounds, so they are fetched ahead whenever one is
            // defined.
            if (fx is { } f && FxData.Has(f, "show", out _)) names.UnionWith(new[] { "fizz", "burst", "pop", "bang" });
            Sounds.Prefetch(names);
        }

        public bool Busy   => Ambience.Animates || Show.Active;
        /// <summary>
        /// While anything animates, the reach is at least 0.6, even if the show itself needs less
        /// room.
        /// </summary>
        public double Reach => Math.Max(Show.Room, Busy ? 0.6 : 0);

        /// Starts the ritual. The first value is true when something happened, the second whether the
        /// charm asks for a push.
        public (bool acted, bool pushing) Ritual()
        {
            bool acted = Ambience.Ritual();
            if (FxData.Obj(Fx, "show") is { } show)
            {
                // A show that would not start, with no ambience reacting, still counts as handled
                // but never asks for a push.
                if (!Show.Start(show) && !acted) return (true, false);
                acted = true;
            }
            return (acted, FxData.Bool(Fx, "push"));
        }

        public void Tick(double dt, bool still)
        {
            Show.Step(dt);
            Ambience.Step(dt, still);
        }
    }
}
