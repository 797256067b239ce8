/*
 * Runs a short engine start-up animation for a vehicle described in JSON. Of parses the element
 * into a Vehicle, Set installs it and clears any run, and Start begins a timeline of Length
 * seconds. Step advances that timeline by clamped frame time, eases rpm toward a throttle profile,
 * sends shake through the kick callback and spawns smoke puffs. Draw and DrawLights render from
 * the same shared t and puff list. t is -1 while the engine is off, but smoke keeps ageing, so
 * Running stays true until the last puff dies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace LuckyCharm
{
    /// <summary>
    /// Engine start-up, exhaust smoke and headlamps for a card that declares a vehicle.
    /// The card declares the engine and may declare where the exhaust and the headlamps are;
    /// how an engine feels comes from the table below.
    /// </summary>
    public sealed class VehicleRev
    {
        /// <summary>
        /// Exhaust holds x and y as fractions of the art rect plus an angle in degrees at index 2;
        /// each Lights entry holds x and y fractions.
        /// </summary>
        public sealed record Vehicle(string Engine, double[] Exhaust, double[][] Lights);

        /// <summary>
        /// X and Y are pixel offsets from the exhaust origin, before turn is applied.
        /// </summary>
        private sealed class SmokePuff
        {
            public double X;
            public double Y;
            public double Vx;
            public double Vy;
            public double Age;
            public double Life;
        }

        // Per engine: shake strength, smoke rate, number of backfire pops.
        private static readonly Dictionary<string, (double Shake, double Smoke, int Pops)> feel = new()
        {
            ["single"] = (900, 1.0, 0),
            ["vtwin"] = (800, 0.9, 2),
            ["twin"] = (500, 0.8, 2),
            ["i4bike"] = (300, 0.7, 3),
            ["v8"] = (600, 1.0, 4),
            ["v12"] = (250, 0.7, 3),
            ["flat6"] = (350, 0.8, 2),
            ["turbo6"] = (350, 0.8, 2),
            ["small"] = (400, 0.8, 0),
            ["diesel"] = (700, 1.6, 0),
            ["luxury"] = (80, 0.3, 0),
            ["scooter"] = (350, 1.0, 0),
            ["electric"] = (60, 0.0, 0),
        };

        // Times of the backfire pops.
        private static readonly double[] pops = { 0.8, 0.93, 1.08, 1.7, 1.84 };

        private const double Length = 2.9;

        private readonly List<SmokePuff> smoke = new();
        /// <summary>
        /// Seconds since Start, or -1 when the engine is off.
        /// </summary>
        private double t = -1;
        private double rpm;
        /// <summary>
        /// Fractional puffs owed, carried between frames so low emission rates still produce smoke.
        /// </summary>
        private double debt;

        /// <summary>
        /// Unknown or missing engines fall back to "small", so feel lookups never miss. An exhaust
        /// needs at least three values, and lights with fewer than two are dropped.
        /// </summary>
        public static Vehicle Of(JsonElement? rev)
        {
            if (!rev.HasValue) return null;
            string engine = FxData.Str(rev, "engine") ?? "small";
            if (!feel.ContainsKey(engine)) engine = "small";
            double[] exhaust = FxData.Floats(rev, "exhaust");
            return new Vehicle(
                engine,
                exhaust != null && exhaust.Length >= 3 ? exhaust : null,
                FxData.Grid(rev, "lights").Where(l => l.Length >= 2).ToArray());
        }

        public Vehicle V { get; private set; }

        /// <summary>
        /// Always stops the run and drops smoke, even for the same vehicle.
        /// </summary>
        public void Set(Vehicle v)
        {
            V = v;
            t = -1;
            smoke.Clear();
        }

        /// <summary>
        /// Smoke and debt are kept, so restarting mid-run only rewinds the timeline.
        /// </summary>
        public void Start()
        {
            t = 0;
            rpm = 0;
        }

        public bool Running => V != null && (t >= 0 || smoke.Count > 0);

        public bool EngineOn => V != null && t >= 0;

        public bool LightsOn => V?.Lights is { Length: > 0 } && t >= 0;

        /// <summary>
        /// Full blip from 0.35 to 0.72 s, a 0.7 blip from 1.45 to 1.62 s, idle otherwise.
        /// </summary>
        private static double Throttle(double t)
        {
            if (t >= 0.35 && t < 0.72) return 1;
            if (t >= 1.45 && t < 1.62) return 0.7;
            return 0;
        }

        public void Step(double seconds, double w, Action<double, double, double> kick)
        {
            if (V == null) return;
            var f = feel[V.Engine];
            // Capping dt at 0.05 keeps a long frame gap from jumping the timeline or emitting a
            // burst of smoke.
            double dt = Math.Min(seconds, 0.05);
            if (dt <= 0) return;

            if (t >= 0)
            {
                double before = t;
                t += dt;
                double throttle = Throttle(t);
                // Lag with a 0.1 s time constant when rising and 0.35 s when falling. For example,
                // rpm 0 rising toward 1 with dt 0.05 gains 1-e^-0.5 ≈ 0.39.
                rpm += (throttle - rpm) * (1 - Math.Exp(-dt / (throttle > rpm ? 0.1 : 0.35)));

                // For "single" at rpm 1 and dt 0.05: 900*1.25*0.5 = 562.5, so x jitters within
                // ±281.
                double shake = f.Shake * (0.25 + rpm) * dt * 10;
                kick((Puff.R() - 0.5) * shake, (Puff.R() - 0.5) * shake * 0.6, 0);
                // Each kick fires once, on the step where t crosses a blip start.
                if (before < 0.35 && t >= 0.35) kick(0, -40, 0.9);
                if (before < 1.45 && t >= 1.45) kick(0, -25, 0.5);

                double[] ex = V.Exhaust;
                if (ex != null && f.Smoke > 0)
                {
                    // For example, v8 at rpm 1 emits 60 puffs per second, which is 3 per 0.05 s
                    // step. At the 90-puff cap, debt is still paid, so extra puffs are dropped
                    // rather than deferred.
                    debt += (5 + 55 * rpm * rpm) * f.Smoke * dt;
                    while (debt >= 1)
                    {
                        if (smoke.Count < 90)
                        {
                            // The exhaust angle, spread by ±15 degrees.
                            double angle = (ex[2] + (Puff.R() - 0.5) * 30) * Math.PI / 180;
                            double speed = (0.25 + 0.9 * rpm) * w * Puff.R(0.7, 1.3);
                            smoke.Add(new SmokePuff
                            {
                                Vx = Math.Cos(angle) * speed,
                                Vy = Math.Sin(angle) * speed,
                                Life = Puff.R(1.1, 1.7),
                            });
                        }
                        debt--;
                    }
                }

                if (t > Length) t = -1;
            }

            // Iterates backwards so RemoveAt does not skip entries. This runs with the engine off
            // too, so smoke drains.
            for (int i = smoke.Count - 1; i >= 0; i--)
            {
                SmokePuff s = smoke[i];
                s.Age += dt;
                if (s.Age >= s.Life)
                {
                    smoke.RemoveAt(i);
                    continue;
                }
                double drag = Math.Exp(-2.5 * dt);
                s.Vx *= drag;
                // Subtracting from Vy drifts puffs upward in screen coordinates.
                s.Vy = s.Vy * drag - 0.18 * w * dt;
                s.X += s.Vx * dt;
                s.Y += s.Vy * dt;
            }
        }

        private double On
        {
            get
            {
                // Fades in over 0.12 s and out over the last 0.4 s, and flickers before 0.3 s. At
                // t=0.06 the base value is 0.5.
                double on = Math.Min(1, t / 0.12) * Math.Min(1, (Length - t) / 0.4);
                if (t < 0.3) on *= 0.55 + 0.45 * Math.Abs(Math.Sin(t * 60));
                return on;
            }
        }

        /// <summary>
        /// Draws the bright lamp cores; Draw adds a wider, dimmer halo.
        /// </summary>
        public void DrawLights(DrawingContext dc, Rect art, double turn)
        {
            if (!LightsOn) return;
            foreach (double[] c in V.Lights)
                Puff.Draw(dc, (art.X + art.Width * c[0]) * turn, art.Y + art.Height * c[1],
                    0.06 * art.Width, 0xFFF5D7u, 0.9 * On);
        }

        public void Draw(DrawingContext dc, Rect art, double turn)
        {
            if (V == null) return;
            var f = feel[V.Engine];
            double w = art.Width;
            double h = art.Height;
            bool diesel = V.Engine == "diesel";
            uint colour = diesel ? 0x5F5F64u : 0xAAACB2u;
            // The origin stays 0 without an exhaust, but then Step never spawns smoke.
            double ox = V.Exhaust != null ? (art.X + w * V.Exhaust[0]) * turn : 0;
            double oy = V.Exhaust != null ? art.Y + h * V.Exhaust[1] : 0;

            foreach (SmokePuff s in smoke)
            {
                // The radius grows from 0.03w to 0.16w. Alpha ramps up over the first 8% of life,
                // then falls off quadratically.
                double age = s.Age / s.Life;
                Puff.Draw(dc, ox + s.X * turn, oy + s.Y, (0.03 + 0.13 * age) * w, colour,
                    (diesel ? 0.7 : 0.55) * Math.Min(1, age / 0.08) * (1 - age) * (1 - age));
            }

            if (LightsOn)
            {
                // The same envelope as On, without the flicker.
                double glow = Math.Min(1, t / 0.12) * Math.Min(1, (Length - t) / 0.4);
                foreach (double[] c in V.Lights)
                    Puff.Draw(dc, (art.X + w * c[0]) * turn, art.Y + h * c[1], 0.09 * w, 0xFFF0C8u, 0.35 * glow);
            }

            if (t >= 0 && V.Exhaust is { } ex)
            {
                // Each of the first Pops times flashes for 0.09 s, 0.04w out along the exhaust
                // direction.
                for (int i = 0; i < f.Pops; i++)
                {
                    double since = t - pops[i];
                    if (since < 0 || since > 0.09) continue;
                    double a = 1 - since / 0.09;
                    double angle = ex[2] * Math.PI / 180;
                    double x = ox + Math.Cos(angle) * 0.04 * w;
                    double y = oy + Math.Sin(angle) * 0.04 * w;
                    Puff.Draw(dc, x, y, 0.07 * w, 0xFF8C28u, a);
                    Puff.Draw(dc, x, y, 0.03 * w, 0xFFEBAAu, a);
                }
            }
        }
    }
}
