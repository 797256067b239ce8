using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;

namespace LuckyCharm;

/// <summary>
/// A scripted firework show, played over the charm. What it produces is decided by the JSON: each event has a
/// time, and the show plays them as time passes.
///
/// Because the script is data, every point and size in it is in *charm dips* and is scaled by the charm size
/// when it runs here. A fountain authored against the default 148 dip art lands in the same place on any charm.
///
/// Events:
///   sound        a named sample at time t
///   loop / unloop   loop a sound, and stop it again
///   kick         push and spin the charm once
///   emit         particles streaming from a point, line, circle or area, by rate, over an envelope
///   burn         fire running along paths over a duration, emitting from each point as it is reached
///   hold         a flickering light held at a point
///   thrust       a steady push on the charm over an envelope
///   glow / smoke / ring / blast / pop / bits / comet / flower / char
///
/// Common to many events: at {x,y}, offset, life, v, env, sound, vol, height (max loft in dips).
/// </summary>
public sealed class FxShow
{
    /// <summary>
    /// The show is running from a successful Start until Stop; while it is set, Start refuses a new
    /// show and Step and Draw do work.
    /// </summary>
    public bool Active { get; private set; }

    /// <summary>The show's room factor, or 0 when no show runs.</summary>
    public double Room => Active ? roomOf : 0;

    /// <summary>Map a point in dips of the art to a point on screen.</summary>
    public Func<double, double, Point> ArtPoint = (_, _) => default;

    /// <summary>The current charm size, for scaling the script.</summary>
    public Func<double> Size = () => 148;

    /// <summary>Give the charm a push (x, y), a spin and a twist; the flag marks a push away.</summary>
    public Action<double, double, double, double, bool> Kick = (_, _, _, _, _) => { };

    readonly FxSounds sounds;
    readonly List<Particle> particles = new();
    readonly List<ShowEvent> events = new();
    /// <summary>
    /// t is the show clock in seconds, and prevT is its value before the current tick. At()
    /// compares the two so that each event fires on exactly one tick.
    /// </summary>
    double t, prevT, dt, end = 3.0, roomOf = 1.0;
    /// <summary>
    /// Holds x0, y0, x1, y1 and a burn time in seconds (index 4), in charm dips. It is null when
    /// the show has no fuse.
    /// </summary>
    double[]? fuse;
    double k = 1;                       // scale: dips to pixels

    /// <summary>
    /// Index of the variant played last. The first Start of a show moves it from -1 to 0.
    /// </summary>
    int variant = -1;
    string? lastShow;

    public FxShow(FxSounds sounds) => this.sounds = sounds;

    // --- Starting: build the event list from the JSON --------------------------

    public bool Start(JsonElement? show)
    {
        if (Active) return false;
        if (show is not { ValueKind: JsonValueKind.Object } s) return false;

        var json = s.GetRawText();
        // The same JSON text started again keeps counting through its variants, so repeat plays
        // rotate through them.
        if (json != lastShow) { lastShow = json; variant = -1; }   // a new show starts its variants afresh

        events.Clear();
        if (FxData.Has(s, "events", out var e)) Read(e);

        // A show can carry several schedules (`variants`): each start takes the next one in turn, on top of
        // the shared events.
        if (FxData.Has(s, "variants", out var vv) && vv.ValueKind == JsonValueKind.Array && vv.GetArrayLength() > 0)
        {
            // Wraps round. With 3 variants, successive starts take 0, 1, 2, 0 and so on.
            variant = (variant + 1) % vv.GetArrayLength();
            Read(vv[variant]);
        }
        // Fewer than five numbers give no fuse at all, because index 4 (the burn time) is read
        // without further checks.
        fuse = FxData.Floats(s, "fuse") is { Length: >= 5 } f ? f : null;
        end  = FxData.F(s, "length", 3.0);
        // The default here (1.1) applies whenever a show omits "room", whatever the field was set
        // to before.
        roomOf = FxData.F(s, "room", 1.1);

        Active = true;
        t = prevT = 0;
        particles.Clear();
        // Paired with the Unloop in Step, which runs on the tick that crosses fuse[4].
        if (fuse is not null) sounds.Loop("fizz", 0.55);    // it crackles until the fuse has burnt down
        return true;
    }

    void Read(JsonElement? list)
    {
        if (list is not { ValueKind: JsonValueKind.Array } a) return;
        foreach (var e in a.EnumerateArray())
            if (e.ValueKind == JsonValueKind.Object) events.Add(new ShowEvent(e));
    }

    public void Stop()
    {
        // Stopping also ends every looping sound, including a fizz or a "loop" event that was
        // never unlooped.
        Active = false;
        particles.Clear();
        sounds.StopLoops();
    }

    // --- The clock ---------------------------------------------------------------

    public void Step(double seconds)
    {
        // k is refreshed each tick, so a charm that changes size mid show rescales new particles
        // from then on. Particles already made keep their old speeds and sizes.
        if (!Active) return;

        // Scale everything by how big the charm is: particle speeds, gravity, kicks.
        k = Size() / 148.0;

        // Cap a tick so a long frame doesn't jump through the show in one step.
        dt = Math.Min(seconds, 0.05);
        // prevT must be saved before t advances. Every At() check this tick depends on the pair.
        prevT = t;
        t += dt;

        // The fuse burns until fuse[4]; its fizz stops when it is done.
        if (fuse is not null)
        {
            if (t < fuse[4]) BurnFuse(fuse);
            if (At(fuse[4])) sounds.Unloop("fizz");
        }

        // Events fire as time passes them. (Catches both the very first tick and ones that crossed their moment.)
        foreach (var e in events) Run(e);

        // Carry the particles along, and let the short lived ones go.
        var fresh = new List<Particle>();
        // Walks backwards so RemoveAt does not shift the items still to be visited. New particles
        // go into fresh and join only after the loop.
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            var p = particles[i];
            p.Age += dt;
            // A star that dies is replaced by its burst or fade flash. It is checked before
            // moving, so it ends where it last stood.
            if (p.Age >= p.Life) { if (p.Kind == Kind.Star) StarEnds(p); particles.RemoveAt(i); continue; }

            // Exponential drag does not depend on frame rate. For example, drag 2 over 0.05 s
            // keeps e^-0.1 ≈ 90% of the speed.
            double drag = Math.Exp(-p.Drag * dt);
            p.Vx *= drag;
            // Gravity is in pixels per second squared, already scaled by k when the particle was
            // made. Positive Y points down the screen.
            p.Vy = p.Vy * drag + p.Grav * dt;
            p.X += p.Vx * dt;
            p.Y += p.Vy * dt;

            if (p.Kind == Kind.Spark && p.Extra == 1 && p.Age > p.Life * 0.5)
            {
                // Clearing Extra first means a spark splits only once. The shortened life then
                // lets the parent vanish 0.03 s later.
                p.Extra = 0;     // half way in, it splits
                p.Life = p.Age + 0.03;
                // Splits into 2 or 3 pieces, each with an even chance.
                int n = 2 + (Puff.R() >= 0.5 ? 1 : 0);
                for (int j = 0; j < n; j++)
                {
                    double a = Puff.R() * Math.PI * 2, v = (40 + Puff.R() * 70) * k;
                    fresh.Add(Make(Kind.Spark, p.X, p.Y, Math.Cos(a) * v, Math.Sin(a) * v, Puff.R(0.08, 0.18),
                                   p.Size * 0.7, p.Color, 3, 60 * k));
                }
            }
            else if (p.Kind == Kind.Star && Puff.R() < dt * 70)
            {
                fresh.Add(Make(Kind.Spark, p.X, p.Y, p.Vx * 0.1 + (Puff.R() - 0.5) * 30 * k, p.Vy * 0.1 + 20 * k,
                               Puff.R(0.2, 0.45), p.Size * 0.35, Puff.R() < 0.5 ? p.Color : White, 2, 90 * k));
            }
        }
        // New sparks obey the same cap as Add. Any beyond 1400 live particles are dropped.
        foreach (var p in fresh) if (particles.Count < Cap) particles.Add(p);

        // The show is over once its time has run and the particles are gone.
        if (t >= end && particles.Count == 0) Stop();
    }

    /// <summary>
    /// The most particles alive at once. Every maker stops adding at this count.
    /// </summary>
    const int Cap = 1400;

    static Particle Make(Kind kind, double x, double y, double vx, double vy, double life, double size, uint c,
                  double drag, double grav)
        => new Particle { X = x, Y = y, Vx = vx, Vy = vy, Life = life, Size = size, Color = c, Drag = drag, Grav = grav, Kind = kind };

    /// <summary>
    /// Returns null when the cap is reached, so callers that set fields on the result must check
    /// for null.
    /// </summary>
    Particle? Add(Kind kind, double x, double y, double vx, double vy, double life, double size, uint c,
           double drag, double grav)
    {
        if (particles.Count >= Cap) return null;
        var p = Make(kind, x, y, vx, vy, life, size, c, drag, grav);
        particles.Add(p);
        return p;
    }

    // --- Events -------------------------------------------------------------------

    void Run(ShowEvent e)
    {
        switch (e.Type)
        {
            case "sound":
                // Name is used here without a null check, unlike loop and unloop.
                if (At(e.T)) sounds.Play(e.Name!, e.Vol, e.Pitch);
                break;

            case "loop":
                if (At(e.T) && e.Name is not null) sounds.Loop(e.Name, e.Vol);
                break;

            case "unloop":
                if (At(e.T) && e.Name is not null) sounds.Unloop(e.Name);
                break;

            case "kick":    // a single push on the charm
                if (At(e.T))
                {
                    // The sign flips push and spin together, so a kick to the left also spins the
                    // other way.
                    int sign = e.Random && Puff.R() < 0.5 ? -1 : 1;   // a random kick goes to either side
                    Kick(e.V.A * sign * k, e.V.B * k, e.Spin * sign, e.Twist, e.Away);
                }
                break;

            case "glow":
                if (At(e.T) && Where(e) is { } g) Glow(g.X, g.Y, e.R, e.Life.A, e.Col);
                break;

            case "ring":
                if (At(e.T) && Where(e) is { } r) Ring(r.X, r.Y, (int)e.N, e.V.A, e.V.B, e.Life.A, e.Life.B,
                                                       e.Width, e.Gravity, e.Drag, e.Colors ?? Flame, e.GlowKind);
                break;

            case "blast":
                if (At(e.T) && Where(e) is { } b) Blast(e, b);
                break;

            case "pop":
                if (At(e.T) && Where(e) is { } p) Pop(e.Power, p);
                break;

            case "bits":
                if (At(e.T) && Where(e) is { } q) Bits(e, q);
                break;

            case "smoke":
                if (At(e.T) && Where(e) is { } m) Smoke(m.X, m.Y, (int)e.N, e.Spread, e.R, e.Life.A, e.Rise, e.Colors);
                break;

            case "comet":   // a shell that carries up with a trail and bursts by itself a set time later
                if (At(e.T)) Comet(e);
                break;

            case "flower":  // a ring of stars flying out from a point
                if (At(e.T) && Where(e) is { } f)
                    for (int i = 0; i < (int)e.N; i++)
                    {
                        // Stars are evenly spaced with up to 0.4 of a slot of jitter. With n 12,
                        // each sits within 12° of its slot.
                        double a = (i + Puff.R() * 0.4) / e.N * Math.PI * 2;
                        double v = e.V.A * Puff.R(0.94, 1.06) * k;
                        Add(Kind.Star, f.X, f.Y, Math.Cos(a) * v, Math.Sin(a) * v,
                            Puff.R(1.8, 2.2), 2.5 * k, e.Col, 1.2, 60 * k);
                    }
                break;

            case "emit":
                // Emit, burn, hold and thrust run every tick, not through At(). Each one decides
                // from its own envelope or times whether it is active.
                Emit(e);
                break;

            case "burn":
                Burn(e);
                break;

            case "hold":
                Hold(e);
                break;

            case "thrust":
                Thrust(e);
                break;
        }
    }

    /// <summary>Where an event fires: a charm point with an optional nudge (in dips, like every other point in
    /// a show script).</summary>
    Point? Where(ShowEvent e)
    {
        // No "at", or fewer than two numbers, means the event draws nothing.
        if (e.At is not { Length: >= 2 } a) return null;
        var p = ArtPoint(a[0], a[1]);
        // The offset is scaled by k only: it moves the point on screen and goes through no other
        // mapping.
        if (e.Offset is { Length: >= 2 } o) { p.X += o[0] * k; p.Y += o[1] * k; }
        return p;
    }

    /// <summary>Did time t get reached this tick. t0 = 0 means from the start.</summary>
    bool At(double t0) => (prevT < t0 && t >= t0) || (t0 <= 0 && prevT == 0 && t > 0);

    /// <summary>An emitter's strength right now: in over env[0]..env[1], out over env[2]..env[3].</summary>
    double Envelope(double[] en)
    {
        // When en[0] equals en[1], this return covers every t up to that point, so the rise
        // division below never divides by zero. The same holds for the fall.
        if (t <= en[0] || t >= en[3]) return 0;
        if (t < en[1]) return (t - en[0]) / (en[1] - en[0]);
        if (t > en[2]) return (en[3] - t) / (en[3] - en[2]);
        return 1;
    }

    /// <summary>How many of these to make this tick: the rate, taking the fraction a tick cannot hold whole.</summary>
    int Many(double perSecond)
    {
        // The rate is rounded at random so the average stays right. For 60 a second at dt 0.016,
        // want is 0.96, giving 0 particles with one chance in 0.04 and 1 otherwise.
        double want = perSecond * dt;
        int n = (int)want;
        return n + (Puff.R() < want - n ? 1 : 0);
    }

    /// <summary>Particles streaming from points on the art for a while.</summary>
    void Emit(ShowEvent e)
    {
        double a = Envelope(e.Env);
        if (a <= 0) return;

        // Where the points are, and which way they point: a circle, a line, an area, or a single point.
        double x, y, dir = e.Dir;
        if (e.Circle is { Length: >= 5 } c)
        {
            // Turns at c[4] revolutions a second at full strength, and slows as the envelope
            // fades.
            e.Phase += Math.PI * 2 * c[4] * a * dt;        // it goes round as it runs, slowing with the envelope
            x = c[0] + c[2] * Math.Cos(e.Phase);
            y = c[1] + c[3] * Math.Sin(e.Phase);
            // Converts radians to degrees and adds 90°, so the particles leave along the tangent.
            dir = e.Phase * 180 / Math.PI + 90;            // tangent to the circle
        }
        else if (e.Line is { Length: >= 4 } l)
        {
            // Travels from the line's start at T0 to its end at T1. The 0.01 floor keeps T1 = T0
            // from dividing by zero, and the point then jumps straight to the end.
            double along = Math.Clamp((t - e.T0) / Math.Max(0.01, e.T1 - e.T0), 0, 1);
            x = l[0] + (l[2] - l[0]) * along;
            y = l[1] + (l[3] - l[1]) * along;
        }
        else if (e.Area is { Length: >= 4 } r)
        {
            x = Puff.R(r[0], r[2]);
            y = Puff.R(r[1], r[3]);
        }
        else if (e.At is { Length: >= 2 } p)
        {
            x = p[0];
            y = p[1];
        }
        else return;

        // The palette, which can change as it goes (for a rainbow fountain).
        var cs = e.Colors ?? Sparkler;
        // Palette index is t / period, wrapped. With a 0.5 s period and three palettes, t 1.3
        // picks palette 2, and t 1.6 picks palette 0.
        if (e.ColorCycle.Length > 0) cs = e.ColorCycle[(int)(t / e.CyclePeriod) % e.ColorCycle.Length];

        // How far up it is allowed to reach, as a fraction of its launch speed.
        if (e.Reach && e.ReachNow < 0) e.ReachNow = ReachOf(x, y, e.V.B, e.Gravity, e.Drag);
        double reach = e.Reach ? e.ReachNow : 1;

        int n = Many(e.Rate * a);
        if (n > 0)
        {
            var f = ArtPoint(x, y);
            // Glow kind makes soft lights without drag-split streaks, so "splits" and reach do not
            // apply to it.
            if (e.GlowKind)
                for (int i = 0; i < n; i++)
                {
                    double v = Puff.R(e.V.A, e.V.B) * k;
                    double dr = (dir + (Puff.R() * 2 - 1) * e.Spread) * Math.PI / 180;
                    Add(Kind.Glow, f.X, f.Y, Math.Cos(dr) * v, Math.Sin(dr) * v, Puff.R(e.Life.A, e.Life.B),
                        e.R * k, Puff.Pick(cs), e.Drag, e.Gravity * k);
                }
            else
                Spray(f.X, f.Y, n, dir, e.Spread, e.V.A * reach, e.V.B * reach,
                      e.Life.A, e.Life.B, e.Width, e.Gravity, e.Drag, cs, e.Splits);
        }

        // A small light and a trail of smoke at the point, made each tick.
        if (e.Glow > 0)  GlowOn(x, y, e.Glow * a, e.GlowColor != 0 ? e.GlowColor : cs[0]);
        if (e.Smoke > 0) SmokeOn(x, y, e.Smoke * a, e.SmokeR, e.SmokeLife, e.SmokeRise);
    }

    /// <summary>The point a fraction p of the way along a path of points: one point is a dot, more are lines
    /// between them.</summary>
    static (double X, double Y) PointOn(double[] path, double p)
    {
        // Straight-line length of segment i, between point i and point i + 1.
        double Seg(int i) => Math.Sqrt(Math.Pow(path[2 * i + 2] - path[2 * i], 2) +
                                       Math.Pow(path[2 * i + 3] - path[2 * i + 1], 2));
        // Path holds x,y pairs. Integer division ignores a lone trailing number.
        int segs = path.Length / 2 - 1;
        // A single point (or an empty path) has no length, so it is returned as is, with 0 for any
        // missing coordinate.
        if (segs < 1) return (path.Length > 0 ? path[0] : 0, path.Length > 1 ? path[1] : 0);
        double total = 0;
        for (int i = 0; i < segs; i++) total += Seg(i);
        double want = p * total;
        for (int i = 0; i < segs; i++)
        {
            double seg = Seg(i);
            // The last segment takes whatever is left, so rounding in the sum cannot run past the
            // end of the path.
            if (want <= seg || i == segs - 1)
            {
                // A zero-length segment gives its start point instead of dividing by zero.
                double u = seg <= 0 ? 0 : Math.Min(1, want / seg);
                return (path[2 * i] + (path[2 * i + 2] - path[2 * i]) * u,
                        path[2 * i + 1] + (path[2 * i + 3] - path[2 * i + 1]) * u);
            }
            want -= seg;
        }
        return (0, 0);
    }

    /// <summary>Along a path of points, strung together: a fire that runs down the lines of the art.</summary>
    void Burn(ShowEvent e)
    {
        for (int i = 0; i < e.Paths.Length; i++)
        {
            double want = Burnt(e, i);
            // Only paths that are actually burning now make sparks. The char for finished paths is
            // drawn in DrawBurnt.
            if (want <= 0 || want >= 1) continue;
            var (x, y) = PointOn(e.Paths[i], want);
            uint pc = e.PathColors is not null && i < e.PathColors.Length ? e.PathColors[i] : 0;
            uint[] cs = pc != 0
                      ? new[] { pc, pc, White }               // its own colour, with a brighter core
                      : e.Colors ?? Sparkler;

            // The sparks shooting off where it is burning.
            int n = Many(e.Rate);
            if (n > 0)
            {
                var f = ArtPoint(x, y);
                Spray(f.X, f.Y, n, e.Dir, e.Spread, e.V.A, e.V.B, e.Life.A, e.Life.B,
                      e.Width, e.Gravity, e.Drag, cs, e.Splits);
            }

            // A flickering light at the fire, with a white core, travelling along the path.
            if (e.Glow > 0) { GlowOn(x, y, e.Glow + 3 * Math.Sin(t * 40 + i), pc != 0 ? pc : Gold); GlowOn(x, y, e.Glow * 0.4, White); }
            if (e.Smoke > 0) SmokeOn(x, y, e.Smoke, 6, 1.3, 30);
        }
    }

    /// <summary>How far along one path the fire has got by now, from 0 (not started, each path later by the
    /// stagger) to 1 (burnt through).</summary>
    double Burnt(ShowEvent e, int i)
    {
        // Path i starts Stagger seconds after path i - 1. With T0 1, stagger 0.5 and dur 4, path 2
        // starts at 2 and is half burnt at t 4.
        double start = e.T0 + i * e.Stagger;
        return Math.Clamp((t - start) / e.Dur, 0, 1);
    }

    /// <summary>A flame held to the art: a steady light that wavers, at a point.</summary>
    void Hold(ShowEvent e)
    {
        double a = Envelope(e.Env);
        if (a <= 0 || e.At is not { Length: >= 2 } p) return;

        // A wavering light: two beats together so it never settles, the way a candle does.
        double flicker = 1 + e.Flicker * Math.Sin(t * 31) * Math.Sin(t * 17);
        var f = ArtPoint(p[0], p[1]);
        // The light lasts 1.5 ticks, so one from this tick is still alive when the next is drawn.
        Glow(f.X, f.Y, e.R * a * flicker, dt * 1.5, e.Col);   // no spurt of white at its heart: it is just fire
    }

    void Thrust(ShowEvent e)
    {
        double a = Envelope(e.Env);
        if (a <= 0) return;

        // A steady upward push with a little sideways shake.
        double mag = 4200 * e.Frac * a * Puff.R(0.85, 1.05);
        // The push is multiplied by dt so it builds up as a steady force. Negative Y is upward on
        // screen.
        Kick(((Puff.R() - 0.5) * e.Shake * 10) * k * dt * 10, -mag * dt, (Puff.R() - 0.5) * 0.25, 0, false);
    }

    /// <summary>A star shot up from a point; when it ends it bursts in its burst colour, or fades.</summary>
    void Comet(ShowEvent e)
    {
        if (e.At is not { Length: >= 2 } p) return;
        // Either aimed to reach a height (as far as the room above allows), or launched at a set upward speed.
        var (vy, life) = e.Height > 0
                       ? Aim(p[0], p[1], e.Height * Puff.R(0.9, 1.05), e.Gravity, e.Drag)
                       : (e.VyUp, 0.0);
        var f = ArtPoint(p[0], p[1]);
        var s = Add(Kind.Star, f.X, f.Y,
                    Puff.R(e.VxR.A, e.VxR.B) * k, -vy * k, life + e.LifeAdd, e.R * k, e.Col, e.Drag, e.Gravity * k);
        // Extra on a star is the burst colour that StarEnds reads. 0 means it only fades.
        if (s is not null) s.Extra = e.Burst;
    }

    void Blast(ShowEvent e, Point p)
    {
        sounds.Play("bang", 1.0, e.Power > 1 ? 0.9 : 1.0);
        // Blast figures are fixed in dips and multiplied by Power. Glow and Ring apply k on top of
        // that.
        Glow(p.X, p.Y, 150 * e.Power, 0.35, White);
        Glow(p.X, p.Y, 105 * e.Power, 0.4, Orange);
        Ring(p.X, p.Y, (int)e.N, 240 * e.Power, 500 * e.Power, 0.55, 0.95, 1.8, 260, 4,
             e.Colors ?? new[] { Gold, White, Orange });
        Smoke(p.X, p.Y, 14, 70 * e.Power, 22 * e.Power, 2.2, 18);
    }

    // A small pop with a scatter of paper bits.
    void Pop(double power, Point p)
    {
        sounds.Play("pop", 0.5 + 0.4 * power, Puff.R(0.85, 1.25));
        Glow(p.X, p.Y, 46 * power, 0.14, White);
        // Ring count follows power: 14 sparks at power 1, and none below about 0.072.
        Ring(p.X, p.Y, (int)(14 * power), 140, 280, 0.2, 0.4, 1.3, 200, 3, Flame);

        // Paper bits thrown out.
        for (int i = 0; i < (int)(9 * power); i++)
        {
            double a = Puff.R() * Math.PI * 2;
            double v = Puff.R(60, 200) * k;
            // The 40 dip lift makes the scatter go upward before gravity takes it.
            Add(Kind.Bit, p.X, p.Y, Math.Cos(a) * v, Math.Sin(a) * v - 40 * k,
                Puff.R(1.2, 2.2), Puff.R(4, 7) * k, Puff.Pick(Paper), 3.2, 110 * k);
        }
        Smoke(p.X, p.Y, 2, 25, 12 * power, 1.3, 22);
    }

    void Bits(ShowEvent e, Point p)
    {
        var cs = e.Colors ?? Paper;

        // A fan upwards instead of a burst, when there is a cone angle.
        if (e.Cone > 0)
            for (int i = 0; i < (int)e.N; i++)
            {
                // -90° is straight up on screen. Cone is the half angle to either side.
                double a = (-90 + (Puff.R() * 2 - 1) * e.Cone) * Math.PI / 180;
                double v = Puff.R(e.V.A, e.V.B) * k;
                var r = Add(Kind.Bit, p.X, p.Y, Math.Cos(a) * v, Math.Sin(a) * v,
                            Puff.R(e.Life.A, e.Life.B), Puff.R(3.5, 6.5) * k, Puff.Pick(cs), e.Drag, e.Gravity * k);
                // Streamers: a long one every so often among the pieces of confetti.
                if (r is not null && e.Streamers && i % 6 == 0) r.Size *= 2.2;
            }
        else
            for (int i = 0; i < (int)e.N; i++)
            {
                double a = Puff.R() * Math.PI * 2;
                double v = Puff.R(e.V.A, e.V.B) * k;
                var r = Add(Kind.Bit, p.X, p.Y, Math.Cos(a) * v, Math.Sin(a) * v - 40 * k,
                            Puff.R(e.Life.A, e.Life.B), Puff.R(3.5, 6.5) * k, Puff.Pick(cs), e.Drag, e.Gravity * k);
                if (r is not null && e.Streamers && i % 6 == 0) r.Size *= 2.2;
            }
    }

    // Particle makers

    void Spray(double x, double y, int n, double dirDeg, double spreadDeg,
               double vMin, double vMax, double lifeMin, double lifeMax, double width,
               double gravity, double drag, uint[] cs, double splits)
    {
        for (int i = 0; i < n; i++)
        {
            double a = (dirDeg + (Puff.R() * 2 - 1) * spreadDeg) * Math.PI / 180;
            double v = Puff.R(vMin, vMax) * k;
            var s = Add(Kind.Spark, x, y,
                        Math.Cos(a) * v, Math.Sin(a) * v,
                        Puff.R(lifeMin, lifeMax), width * k, Puff.Pick(cs), drag, gravity * k);
            // Splits is the chance, 0 to 1, that a spark splits halfway through its life.
            if (s is not null && Puff.R() < splits) s.Extra = 1;
        }
    }

    void Ring(double x, double y, int n, double vMin, double vMax, double lifeMin, double lifeMax,
              double width, double gravity, double drag, uint[] cs, bool soft = false)
    {
        // A random start angle for the whole ring, with up to ±0.3 of a slot of jitter for each
        // spark, so no two rings look the same.
        double phase = Puff.R();
        for (int i = 0; i < n; i++)
        {
            double a = (i + phase + (Puff.R() - 0.5) * 0.6) / n * Math.PI * 2;
            double v = Puff.R(vMin, vMax) * k;
            Add(soft ? Kind.Glow : Kind.Spark, x, y, Math.Cos(a) * v, Math.Sin(a) * v,
                Puff.R(lifeMin, lifeMax), (soft ? width * 3 : width) * k, Puff.Pick(cs),
                drag, gravity * k);
        }
    }

    /// <summary>
    /// Radius is in dips. The glow stands still and lasts for life seconds.
    /// </summary>
    void Glow(double x, double y, double radius, double life, uint color)
        => Add(Kind.Glow, x, y, 0, 0, life, radius * k, color, 0, 0);

    /// <summary>A light at a point on the art, lasting about a tick, so it keeps up with whatever made it.</summary>
    void GlowOn(double fx, double fy, double radius, uint color)
    {
        var p = ArtPoint(fx, fy);
        Glow(p.X, p.Y, radius, dt * 1.5, color);
    }

    void Smoke(double x, double y, int n, double spread, double radius, double life, double rise, uint[]? cs = null)
    {
        for (int i = 0; i < n; i++)
        {
            double a = Puff.R() * Math.PI * 2;
            double v = Puff.R(0.3, 1.0) * spread * k;
            Add(Kind.Smoke, x, y, Math.Cos(a) * v, Math.Sin(a) * v,
                life * Puff.R(0.8, 1.2), radius * Puff.R(0.7, 1.3) * k,
                cs is not null ? Puff.Pick(cs) : Grey, 2.5, -rise * k);
        }
    }

    /// <summary>Smoke at a point on the art, by rate, each tick (like the light), so it keeps coming off
    /// whatever is burning there.</summary>
    void SmokeOn(double fx, double fy, double perSecond, double radius, double life, double rise)
    {
        int n = Many(perSecond);
        if (n == 0) return;
        var p = ArtPoint(fx, fy);
        Smoke(p.X, p.Y, n, 12, radius, life, rise);
    }

    // What a star does when it ends
    //
    // Extra 0 fades out with a small white flash;
    // any other value is the colour it bursts in.

    void StarEnds(Particle p)
    {
        // p.Size is already in pixels, and Glow multiplies by k again, so dividing by k first
        // keeps the flash at 1.6 times the star's size.
        if (p.Extra == 0) { Glow(p.X, p.Y, p.Size / k * 1.6, 0.12, White); return; }

        Glow(p.X, p.Y, 34, 0.2, p.Extra);
        // Three parts of the burst colour to one of white, so the colour dominates.
        Ring(p.X, p.Y, 34, 120, 200, 0.9, 1.3, 1.7, 110, 1.4,
             new[] { p.Extra, p.Extra, p.Extra, White });
        sounds.Play("burst", 0.55, Puff.R(0.9, 1.2));
    }

    // How high can it go right now

    /// <summary>The upward speed that carries it want dips high (capped by the room above it), and how long
    /// it climbs.</summary>
    (double VyUp, double Life) Aim(double fx, double fy, double want, double gravity, double drag)
    {
        // The point's screen Y is its distance to the top of the screen, which is all the climb
        // available.
        double roof = ArtPoint(fx, fy).Y;                      // how much of the sky it has above it, in the room now
        // The height is kept between 30 dips and 16 dips short of the top.
        double height = Math.Max(30 * k, Math.Min(want * k, roof - 16 * k));

        // Per-step drag and gravity match Step at a fixed 1/120 s. The search covers launch speeds
        // from 0 to 4000 dips a second.
        double g = gravity * k, decay = Math.Exp(-drag / 120.0), climbTime = 0, lo = 0, hi = 4000 * k;
        // After 18 halvings the range is narrowed to about 4000 / 2^18, roughly 0.015 dips a
        // second.
        for (int i = 0; i < 18; i++)                           // bisect on how hard to kick
        {
            double up = (lo + hi) / 2, climb = 0, v = up, secs = 0;
            // The climb runs until the particle stops rising, or for at most 4 s.
            while (v > 0 && secs < 4)                          // its climb, simulated at 120 steps a second
            { v = v * decay - g / 120.0; climb += v / 120.0; secs += 1.0 / 120.0; }
            // The upper bound always reaches the height, so its climb time is what is reported.
            if (climb < height) lo = up; else { hi = up; climbTime = secs; }
        }
        // Returned in dips a second, with at least 0.2 s of life, so a low or capped shot still
        // shows.
        return (hi / k, Math.Max(0.2, climbTime));                // and how long it climbs
    }

    /// <summary>How far up it can get here: the fraction of its launch speed that carries it all the way.</summary>
    double ReachOf(double fx, double fy, double fullSpeed, double gravity, double drag)
        => Math.Min(1, Aim(fx, fy, 10000, gravity, drag).VyUp / fullSpeed);

    // Burning fuses

    void BurnFuse(double[] f)
    {
        // frac runs from 0 to 1 over the fuse's burn time. BurnFuse is only called while it is
        // below 1.
        double frac = t / f[4];
        double x = f[0] + (f[2] - f[0]) * frac, y = f[1] + (f[3] - f[1]) * frac;
        int n = Many(90);
        if (n > 0)
        {
            var p = ArtPoint(x, y);
            // Sparks go upward in a 240° fan (120° each side of straight up), and none of them
            // split.
            Spray(p.X, p.Y, n, -90, 120, 40, 130, 0.12, 0.32, 1.2, 260, 1.5, Flame, 0);
        }
        SmokeOn(x, y, 7, 5, 0.9, 22);
    }

    // Drawing

    /// <summary>Draw the show over whatever the charm wears: the char, the smoke, the lights, the sparks and bits,
    /// and the stars.</summary>
    public void Draw(DrawingContext dc)
    {
        if (!Active) return;

        // Drawn in layers: char, then smoke, lights, sparks and bits, and stars last, so each
        // draws over the ones before.
        DrawBurnt(dc);

        // Smoke first, widening as it ages; grey smoke is fainter than coloured smoke.
        foreach (var p in particles)
        {
            if (p.Kind != Kind.Smoke) continue;
            double f = p.Age / p.Life;
            Puff.Draw(dc, p.X, p.Y, p.Size * (0.7 + 1.1 * f),
                      p.Color, (p.Color == Grey ? 0.5 : 0.8) * Math.Min(1, p.Age / 0.12) * (1 - f) * (1 - f));
        }

        foreach (var p in particles)
            if (p.Kind == Kind.Glow) Puff.Draw(dc, p.X, p.Y, p.Size, p.Color, 1 - p.Age / p.Life);

        // A spark is a short streak behind it that fades as it ages.
        for (int i = 0; i < particles.Count; i++)
        {
            var p = particles[i];
            double f = p.Age / p.Life;
            if (p.Kind == Kind.Spark)
            {
                // The streak reaches from where the spark was 0.03 s ago up to where it is now, so
                // faster sparks draw longer.
                Puff.Line(dc, p.Color, (1 - f * f), p.Size, p.X - p.Vx * 0.03, p.Y - p.Vy * 0.03, p.X, p.Y);
            }
            else if (p.Kind == Kind.Bit)
            {
                // Confetti tumbles as it falls: face on, on its edge, and back, turning as it goes.
                double w = p.Age * 11 + i, cx = Math.Cos(w) * p.Size, cy = Math.Sin(w) * p.Size * 0.5;
                Puff.Line(dc, p.Color, Math.Min(1, (1 - f) * 2), Math.Min(p.Size * 0.5, 3.5 * k),
                          p.X - cx, p.Y - cy, p.X + cx, p.Y + cy);
            }
        }

        // The star: its own colour, and white at the heart; one that only fades dims as it goes.
        foreach (var p in particles)
        {
            if (p.Kind != Kind.Star) continue;
            // A star that will burst stays at full brightness until the burst. A star that only
            // fades dims along a square curve.
            double f = p.Extra != 0 ? 1 : 1 - Math.Pow(p.Age / p.Life, 2);
            Puff.Draw(dc, p.X, p.Y, p.Size * 2.6, p.Color, 0.8 * f);
            Puff.Draw(dc, p.X, p.Y, p.Size, White, f);
        }
    }

    /// <summary>The char laid behind the fire: black along the fuse, and along the paths as the fire
    /// reaches them.</summary>
    void DrawBurnt(DrawingContext dc)
    {
        if (fuse is not null)
        {
            // Clamped so the char stays the whole fuse length after the burn time has passed.
            double frac = Math.Min(1, t / fuse[4]);
            var p0 = ArtPoint(fuse[0], fuse[1]);
            var p1 = ArtPoint(fuse[0] + (fuse[2] - fuse[0]) * frac, fuse[1] + (fuse[3] - fuse[1]) * frac);
            Puff.Line(dc, Char, 0.92, 5 * k, p0.X, p0.Y, p1.X, p1.Y);
            if (t < fuse[4])                                   // the fire at its end
            {
                double flicker = 0.85 + 0.15 * Math.Sin(t * 61) * Math.Sin(t * 23);
                Puff.Draw(dc, p1.X, p1.Y, 9 * k * flicker, Orange, 0.95);
                Puff.Draw(dc, p1.X, p1.Y, 3.5 * k * flicker, White, 1);
            }
        }

        // The char along each burning path as far as the fire has got, and any char marks whose time has come.
        foreach (var e in events)
        {
            if (e.Type == "burn")
            {
                for (int i = 0; i < e.Paths.Length; i++)
                {
                    double want = Burnt(e, i);
                    if (want <= 0) continue;
                    var (x0, y0) = PointOn(e.Paths[i], 0);
                    var q = ArtPoint(x0, y0);
                    // Three segments for each point of the path, so the char follows curves in the
                    // path closely.
                    int steps = Math.Max(1, e.Paths[i].Length / 2 * 3);
                    for (int s = 1; s <= steps; s++)
                    {
                        var (x1, y1) = PointOn(e.Paths[i], want * s / steps);
                        var r = ArtPoint(x1, y1);
                        Puff.Line(dc, Char, 0.92, e.CharWidth * k, q.X, q.Y, r.X, r.Y);
                        q = r;
                    }
                }
            }
            else if (e.Type == "char" && t >= e.T)
            {
                if (e.At is not { Length: >= 2 } p) continue;
                var c = ArtPoint(p[0], p[1]);
                dc.DrawEllipse(Puff.Solid(Char, 0.92), null, c, e.R * k, e.R * k);
            }
        }
    }

    const uint Gold = 0xFFC85A, White = 0xFFF4DC, Orange = 0xFF9A3C, Grey = 0x8A8580, Char = 0x2A2420;

    static readonly uint[] Flame    = { 0xFF9A3C, 0xFFC85A, 0xFFF4DC };
    static readonly uint[] Sparkler = { 0xFFC85A, 0xFFF4DC, 0xFFC85A, 0xFFE45A };
    static readonly uint[] Paper    = { 0xD8322E, 0xD8322E, 0xB01E1E, 0xF2D7A0 };

    // A particle

    enum Kind { Spark, Smoke, Glow, Star, Bit }

    sealed class Particle
    {
        public double X, Y, Vx, Vy, Age, Life, Size, Drag, Grav;
        public Kind Kind;
        public uint Color;
        public uint Extra;
    }

    // An event, read from the JSON

    sealed class ShowEvent
    {
        public readonly string Type;
        public readonly double T, T0, T1;
        /// <summary>
        /// The default is a step, on from T0 to T1. T1 defaults to T0, which defaults to T.
        /// </summary>
        public readonly double[] Env;            // emit: rise from, rise to, fall from, fall to
        public readonly double[]? At;            // where on the art
        public readonly double[]? Offset;        // and any nudge from there (dips): a light a small way along
        public readonly double[]? Line;          // emit along a line instead
        public readonly double[]? Circle;        // emit round the art: cx, cy, rx, ry, revs per second
        public readonly double[]? Area;          // emit over a box
        public readonly (double A, double B) V, Life, VxR;
        public readonly double[][] Paths;        // burn along these lists of points
        public readonly uint[]? Colors;
        public readonly uint[]? PathColors;      // burn each path in its own colour, if it has one
        public readonly uint[][] ColorCycle;     // a palette that changes as it goes (emit, for a rainbow)
        public readonly string? Name;
        public readonly double Vol, Pitch, N, R, Width, Gravity, Drag, Rate,
                               Dir, Spread, Splits, Power, Spin, Twist, Height,
                               Frac, Shake, Stagger, Dur, Glow, Smoke, Cone, Rise, CyclePeriod, Flicker,
                               LifeAdd, CharWidth, SmokeR, SmokeLife, SmokeRise, VyUp;
        public readonly uint Col, GlowColor;     // the small light's colour, apart from the sparks it lights
        public readonly uint Burst;              // the colour the star bursts in when it ends (0 fades out)
        public readonly bool Away, Random, Reach, GlowKind, Streamers;
        public double Phase;                     // where it is round its circle
        /// <summary>
        /// -1 means not yet measured. Emit sets it on its first active tick.
        /// </summary>
        public double ReachNow = -1;             // how far up it can get here (room-dependent: found once, against the art)

        public ShowEvent(JsonElement o)
        {
            Type = FxData.Str(o, "do") ?? "";
            T = FxData.F(o, "t", 0);
            T0 = FxData.F(o, "t0", T);
            T1 = FxData.F(o, "t1", T0);
            // Only exactly four numbers count as an envelope.
            Env = FxData.Floats(o, "env") is { Length: 4 } en ? en : new[] { T0, T0, T1, T1 };
            At = FxData.Floats(o, "at");
            Offset = FxData.Floats(o, "offset");
            Line = FxData.Floats(o, "line");
            Circle = FxData.Floats(o, "circle");
            Area = FxData.Floats(o, "area");
            V = FxData.Range(o, "v", 100, 200);
            Life = FxData.Range(o, "life", 0.5, 1.0);
            VxR = FxData.Range(o, "vx", 0, 0);
            var paths = FxData.Has(o, "paths", out var ps) && ps.ValueKind == JsonValueKind.Array
                      ? ps.EnumerateArray().ToList()
                      : FxData.Has(o, "path", out var p1) && p1.ValueKind == JsonValueKind.Array
                      ? new List<JsonElement> { p1 }
                      : new List<JsonElement>();
            Paths = paths.Select(p => p.ValueKind == JsonValueKind.Array
                         ? p.EnumerateArray()
                            .SelectMany(q => q.ValueKind == JsonValueKind.Array && q.GetArrayLength() >= 2
                                           ? new[] { q[0].GetDouble(), q[1].GetDouble() }
                                          : new[] { 0d, 0d })
                            .ToArray()
                        : Array.Empty<double>())
                 .ToArray();
            Colors = FxData.Colors(o, "colors");
            PathColors = FxData.Colors(o, "pathColors");
            ColorCycle = FxData.Has(o, "colorCycle", out var cyc) && cyc.ValueKind == JsonValueKind.Array
                       ? cyc.EnumerateArray().Select(a => a.ValueKind == JsonValueKind.Array
                                ? a.EnumerateArray().Select(c => FxData.Color(c, White)).ToArray()
                                : Array.Empty<uint>()).ToArray()
                       : Array.Empty<uint[]>();
            Name = FxData.Str(o, "name") ?? FxData.Str(o, "sound");
            Vol = FxData.F(o, "vol", 0.8);
            Pitch = FxData.F(o, "pitch", 1.0);
            N = FxData.F(o, "n", 20);
            R = FxData.F(o, "r", 10);
            Width = FxData.F(o, "width", 1.5);
            Gravity = FxData.F(o, "gravity", 200);
            Drag = FxData.F(o, "drag", 2);
            Rate = FxData.F(o, "rate", 60);
            Dir = FxData.F(o, "dir", -90);
            Spread = FxData.F(o, "spread", 20);
            Splits = FxData.F(o, "splits", 0);
            Power = FxData.F(o, "power", 1);
            Spin = FxData.F(o, "spin", 0);
            Twist = FxData.F(o, "twist", 0);
            Height = FxData.F(o, "height", 150);
            Frac = FxData.F(o, "frac", 0.88);
            Shake = FxData.F(o, "shake", 24);
            Stagger = FxData.F(o, "stagger", 0);
            Dur = FxData.F(o, "dur", 4);
            Glow = FxData.F(o, "glow", 0);
            Smoke = FxData.F(o, "smoke", 0);
            Cone = FxData.F(o, "cone", 0);
            Rise = FxData.F(o, "rise", 25);
            CyclePeriod = FxData.F(o, "cyclePeriod", 0.5);
            Flicker = FxData.F(o, "flicker", 0);
            LifeAdd = FxData.F(o, "lifeAdd", 0);
            CharWidth = FxData.F(o, "charWidth", 3.2);
            SmokeR = FxData.F(o, "smokeR", 12);
            SmokeLife = FxData.F(o, "smokeLife", 1.6);
            SmokeRise = FxData.F(o, "smokeRise", 30);
            VyUp = FxData.F(o, "vy", 0);
            Col = FxData.Color(o, "color", White);
            GlowColor = FxData.Color(o, "glowColor", 0);
            // A burst that is missing or reads as 0 leaves the star to fade.
            Burst = FxData.Has(o, "burst", out _) ? FxData.Color(o, "burst", 0) : 0;
            Away = FxData.Bool(o, "away");
            Random = FxData.Bool(o, "random");
            Reach = FxData.Bool(o, "reach");
            GlowKind = FxData.Str(o, "kind") == "glow";
            Streamers = FxData.Bool(o, "streamers");
        }
    }
}
