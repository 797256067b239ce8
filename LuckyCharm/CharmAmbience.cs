using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace LuckyCharm;

// Ambient effects around a charm's figure, read from its "fx" node:
//   { "fx": {
//       "flames":   [[x, y, size], ...],         candles; size is a fraction of the figure's height
//       "flameColors": [[r,g,b] base, [r,g,b] tip, [r,g,b] core],
//       "glows":    [[x, y, radius, intensity], ...],
//       "glowColor":[255, 230, 190], "glowPulse": true,
//       "steam":    [x, y, spread, height, strength],   kettle spout; rises while the figure is still
//       "incense":  [[x, y], ...], "drip":[x, y, targetY],
//       "sand":     [x, y, targetY], "sandColor":[r, g, b], "beam":[x, y], "burner":[x, y], "tap":"menorah"|"blow"|"burner"|"gurgle",
//       "rev": { "engine":"petrol"|"diesel"|"electric", "push":0-1, "wing":[[l,t,r,b], ...], "foot":[x, y] },
//       "snow": { "c":[x, y], "rx", "ry", "n", "color" },  "fireflies": same,
//       "petals": { "box":[l, t, r, b], "rate", "color" }, "embers": { "at":[x, y], "rate", "spread", "color" },
//       "twinkle": { "points":[[x, y], ...], "r", "colors":[[r,g,b], ...], "speed", "mode":"random"|"chase"|"pulse" },
//       "glints": { "points":[[x, y, size], ...], "every" },
//       "rays":   { "at":[x, y], "n", "speed", "color", "r" },
//       "bubbles":{ "box":[l, t, r, b], "rate", "r", "color" },
//       "drops":  { "box":[l, t, r, b], "n", "color" },
//       "trail":  { "at":[x, y], "colors":[[r,g,b], ...] },   sparks dropped behind the dragged tip
//       "mist":   { "c":[x, y], "rx", "ry", "color" },
//       "mirror": { "c":[x, y], "r" }
//   } }
public sealed class CharmAmbience
{
	private Spec spec;
	private string specOf;
	private double steam;
	private double lean;
	private double flutter;
	private Point? last;
	private Vector vel;
	private Vector acc;

	// The engine of a vehicle charm.
	private readonly VehicleRev rev = new();

	// Start of the current lighting moment, or negative when there is none.
	private double ritualAt = -1.0;

	// The dragged trail: sparks written only while moving, pruned by age, stored in screen
	// space and brought into body space where they are drawn.
	private readonly List<(double x, double y, double age, uint rgb)> trail = new();

	// Hooks into the host; silent until it sets them.
	public System.Func<double, double, Point> ScreenPoint = (_, _) => default;
	public System.Func<double> Angle = () => 0;
	public System.Func<double> Size = () => 148;
	public System.Func<Point, Point> ToBody = p => p;
	public System.Action<double, double, double> Kick = delegate { };
	public System.Action<string, double, double> Sound = delegate { };

	private sealed class Spec
	{
		public double[][] Flames = [];
		public double[][] Glows = [];
		public double[][] Incense = [];
		public uint GlowColor = 0xFFD696u;
		public bool GlowPulse;
		public uint SandColor = 0xE6C896u;
		// The flame's colours: base, tip and core.
		public uint[] FlameColors = [0xFFCD5Au, 0xFF8728u, 0xFFFAE4u];
		public double[] Steam;
		public double[] Drip;
		public double[] Sand;
		public double[] Beam;
		public double[] Burner;
		public string Ritual;
		public VehicleRev.Vehicle Vehicle;
		public bool Moves => Snow is not null || Fireflies is not null || Petals is not null || Embers is not null || Trail is not null;
		public JsonElement? Twinkle, Glints, Rays, Bubbles, Drops, Snow, Fireflies, Petals, Embers, Trail, Mist, Mirror;

		public static Spec Of(JsonElement? fx)
		{
			if (fx is null) return null;
			var s = new Spec
			{
				Flames = FxData.Grid(fx, "flames"),
				Glows = FxData.Grid(fx, "glows"),
				GlowColor = FxData.Color(fx, "glowColor", 0xFFD696u),
				GlowPulse = FxData.Bool(fx, "glowPulse"),
				Steam = AtLeast(FxData.Floats(fx, "steam"), 5),
				Incense = FxData.Grid(fx, "incense"),
				Drip = AtLeast(FxData.Floats(fx, "drip"), 3),
				Sand = AtLeast(FxData.Floats(fx, "sand"), 3),
				SandColor = FxData.Color(fx, "sandColor", 0xE6C896u),
				Beam = AtLeast(FxData.Floats(fx, "beam"), 2),
				Burner = AtLeast(FxData.Floats(fx, "burner"), 2),
				Ritual = FxData.Str(fx, "tap"),
				Vehicle = VehicleRev.Of(FxData.Obj(fx, "rev")),
				Twinkle = FxData.Obj(fx, "twinkle"),
				Glints = FxData.Obj(fx, "glints"),
				Rays = FxData.Obj(fx, "rays"),
				Bubbles = FxData.Obj(fx, "bubbles"),
				Drops = FxData.Obj(fx, "drops"),
				Snow = FxData.Obj(fx, "snow"),
				Fireflies = FxData.Obj(fx, "fireflies"),
				Petals = FxData.Obj(fx, "petals"),
				Embers = FxData.Obj(fx, "embers"),
				Trail = FxData.Obj(fx, "trail"),
				Mist = FxData.Obj(fx, "mist"),
				Mirror = FxData.Obj(fx, "mirror"),
			};
			// A vehicle's ritual is always the engine rev.
			if (s.Vehicle is not null) s.Ritual = "rev";
			var fc = FxData.Colors(fx, "flameColors", null);
			// Only the first three colours are used; a shorter list overrides only the leading
			// entries and keeps the defaults for the rest.
			if (fc is not null) for (var i = 0; i < System.Math.Min(3, fc.Length); i++) s.FlameColors[i] = fc[i];
			// One short row rejects the whole fx node, not just that flame, glow or stick.
			if (s.Flames.Any(f => f.Length < 3) || s.Glows.Any(g => g.Length < 4) || s.Incense.Any(i => i.Length < 2)) return null;
			return s;
		}

		// An array of at least n numbers, else null.
		internal static double[] AtLeast(double[] a, int n) => a is not null && a.Length >= n ? a : null;
	}
	// --- particle bookkeeping for things that drift or fall --------------------------------

	private sealed class Mote
	{
		public double X, Y, Vx, Vy, Age, Life, Seed;
	}
	private List<Mote> motes;
	private double debt;

	public void SetCharm(JsonElement? fx)
	{
		// Keyed by the fx node's own text - a reload that names the same effects keeps what is mid-flight.
		var key = fx?.GetRawText();
		// Only a key that matches and a spec that parsed keep the current state; a spec that
		// failed to parse is tried again on every call.
		if (key is not null && key == specOf && this.spec is not null) return;
		this.specOf = key;
		this.spec = Spec.Of(fx);
		rev.Set(this.spec?.Vehicle);
		steam = 0;
		ritualAt = -1;
		last = null;
		lean = flutter = 0;
		trail.Clear();
		// Motes are rebuilt lazily by MoveBits on the next step, from the new spec.
		motes = null;
	}

	// True while a non-vehicle charm has anything to draw.
	public bool Active => spec is not null && spec.Vehicle is null
		&& (spec.Flames.Length > 0 || spec.Glows.Length > 0 || spec.Steam is not null || spec.Incense.Length > 0
		|| spec.Drip is not null || spec.Sand is not null || spec.Beam is not null || spec.Twinkle is not null
		|| spec.Glints is not null || spec.Rays is not null || spec.Bubbles is not null || spec.Drops is not null
		|| spec.Snow is not null || spec.Fireflies is not null || spec.Petals is not null
		|| spec.Embers is not null || spec.Mist is not null || spec.Mirror is not null);

	// True while something is actually moving.
	public bool Animates => spec is { }
		&& (spec.Vehicle is not null ? rev.Running : Active || RitualSeconds() >= 0 || (motes is not null && motes.Count > 0) || trail.Count > 0);

	// A tap on the charm: start its ritual and make the sound; false when it has none.
	public bool Ritual()
	{
		if (spec?.Ritual is not { } tap) return false;
		if (tap == "rev")
		{
			// The engine starts only when it is off; a running one carries on.
			if (!rev.EngineOn)
			{
				Sound("engine_" + spec.Vehicle.Engine, 0.9, 1);
				rev.Start();
			}
			return true;
		}
		// A tap during a running ritual is swallowed without a new sound or a restart.
		if (RitualSeconds() >= 0) return true;
		this.ritualAt = Puff.Now;
		switch (tap)
		{
			case "blow": case "menorah": Sound("whoosh", 0.35, 1.6); break;
			case "burner": Sound("hiss", 0.8, 0.8); Kick(0, -260, 0); break;
			case "gurgle": Sound("hiss", 0.45, 1.3); break;
		}
		return true;
	}

	// Seconds into the current lighting, or negative when there is none.
	private double RitualSeconds()
	{
		if (ritualAt < 0 || spec?.Ritual is not { } r) return -1.0;
		var e = Puff.Now - ritualAt;
		// Each ritual runs for a fixed time, 6.2 s for a menorah, 4.2 s for a blow and 1.8 s
		// otherwise, and this check is also what ends it.
		if (e > (r == "menorah" ? 6.2 : r == "blow" ? 4.2 : 1.8))
		{
			this.ritualAt = -1;
			return -1.0;
		}
		return e;
	}

	public void Step(double dt, bool still)
	{
		if (spec is null) return;
		// Steam builds to full over 1.2 s of stillness and drops from full in 0.12 s, so any
		// movement cuts it almost at once.
		this.steam = still ? System.Math.Min(1, this.steam + dt / 1.2) : System.Math.Max(0, this.steam - dt / 0.12);
		if (spec.Vehicle is not null) rev.Step(dt, Size(), Kick);
		// A zero or negative step would divide by zero in the velocity, so stop here after the
		// steam and engine have been stepped.
		if (dt <= 0 || (spec.Flames.Length == 0 && !spec.Moves)) return;

		// How hard the candle is being shaken: blow/carry it and the flame trails behind, then settles.
		var f = spec.Flames.Length > 0 ? spec.Flames[0] : new[] { 0.5, 0.6 };
		var p = ScreenPoint(f[0], f[1]);
		if (last is { } prev && !still)
		{
			var v = new Vector((p.X - prev.X) / dt, (p.Y - prev.Y) / dt);
			// The filter follows the step's real time.
			var k = 1 - System.Math.Exp(-dt / 0.06);
			// A one-pole low-pass on the acceleration; with k = 1 - exp(-dt/0.06), a 16 ms step
			// moves about 23% of the way to the new value and two 8 ms steps move the same total,
			// so the frame rate does not change the feel.
			acc += ((v - vel) / dt - this.acc) * k;
			vel = v;
		}
		else this.acc = this.vel = new Vector();
		last = p;
		// The flame leans against the felt acceleration added to a steady upward pull of 4200,
		// measured against the figure's own angle; with no acceleration the lean is just minus the
		// figure's tilt.
		var turn = System.Math.Atan2(acc.X, 4200 - acc.Y) - Angle();
		// Wraps the difference back into -pi..pi, so a figure turned past half a circle leans the
		// short way round.
		turn = System.Math.Atan2(System.Math.Sin(turn), System.Math.Cos(turn));
		// Capped at about 52 degrees either way, so a violent shake never lays the flame flat.
		lean = System.Math.Clamp(turn, -0.9, 0.9);
		// Reaches 1 at 900 px/s of the flame's screen speed; mist, flame height and the petal and
		// ember rates all scale with this.
		flutter = System.Math.Min(1, vel.Length / 900);
		if (spec.Moves) MoveBits(dt);
	}

	/// <summary>
	/// Only x is scaled by turn; y is left alone.
	/// </summary>
	private static double Bx(Rect art, double fx, double turn) => (art.X + art.Width * fx) * turn;

	private static double By(Rect art, double fy) => art.Y + art.Height * fy;

	// Painted BEHIND the figure.
	public void DrawBehind(DrawingContext dc, Rect art, double turn)
	{
		if (spec?.Rays is not { } rays) return;
		var t = Puff.Now;
		var c = FxData.Point(rays, "at", 0.5, 0.5);
		var r = FxData.F(rays, "r", 0.45) * art.Width;
		var n = (int)FxData.F(rays, "n", 12);
		var col = FxData.Color(rays, "color", 0xFFD278u);
		var ang = t * FxData.F(rays, "speed", 0.15);
		var cx = Bx(art, c[0], turn);
		var cy = By(art, c[1]);
		for (var i = 0; i < n; i++)
		{
			var a = ang + i * (2 * System.Math.PI) / n;
			var pulse = 0.8 + 0.2 * System.Math.Sin(t * 1.3 + i);   // a breath, not in step
			for (var k = 1; k <= 6; k++)
			{
				var d = k / 6.0;
				var rr = r * (0.55 + 0.55 * d) * pulse;
				Puff.Draw(dc, cx + System.Math.Cos(a) * rr, cy + System.Math.Sin(a) * rr,
					r * (0.13 - 0.06 * d), col, 0.5 * (1 - d * 0.8));
			}
		}
		// The hub.
		Puff.Draw(dc, cx, cy, r * 1.2, col, 0.35);
	}

	// Painted ON the figure - the glows and the burner's light - so it is a feature of the item.
	public void DrawOnArt(DrawingContext dc, Rect art, double turn)
	{
		if (spec is null) return;
		var w = art.Width;
		var t = Puff.Now;
		for (var i = 0; i < spec.Glows.Length; i++)
		{
			var g = spec.Glows[i];
			// A slow steady pulse, or a candle's flicker.
			var beat = spec.GlowPulse
				? 0.7 + 0.3 * System.Math.Sin(t * 1.6 + i * 1.3)
				: 0.75 + 0.12 * System.Math.Sin(t * 9.1 + i) + 0.08 * System.Math.Sin(t * 17.3 + 2 * i)
					+ 0.05 * System.Math.Sin(t * 31.7 + 3 * i) - 0.12 * System.Math.Max(0, System.Math.Sin(t * 1.3 + i) - 0.85) * 6;
			var a = 0.3 * g[3] * beat;
			var x = Bx(art, g[0], turn);
			var y = By(art, g[1]);
			var r = g[2] * w;
			Puff.Draw(dc, x, y, r * 1.2, spec.GlowColor, a * 0.6);
			Puff.Draw(dc, x, y, r * 0.6, 0xFFF0D2u, a * 0.7);
		}
		var burning = Burning();
		if (burning > 0)
		{
			Puff.Draw(dc, Bx(art, 0.5, turn), By(art, 0.36), 0.5 * w, 0xFFAA5Au, 0.4 * burning);
			Puff.Draw(dc, Bx(art, 0.5, turn), By(art, 0.5), 0.25 * w, 0xFFE6AAu, 0.45 * burning);
		}
		// The engine's own lights.
		rev.DrawLights(dc, art, turn);
	}

	public bool DrawsOnArt => spec is not null && (spec.Glows.Length > 0 || Burning() > 0 || rev.LightsOn);

	// Painted IN FRONT of the figure (over the eyes and everything else).
	public void Draw(DrawingContext dc, Rect art, double turn)
	{
		if (spec is null) return;
		var t = Puff.Now;
		if (spec.Beam is not null) DrawBeam(dc, art, turn, t);
		for (var i = 0; i < spec.Flames.Length; i++) DrawFlame(dc, art, turn, t, i);
		for (var i = 0; i < spec.Incense.Length; i++) DrawIncense(dc, art, turn, t, i);
		if (spec.Steam is not null)
		{
			var boost = spec.Ritual == "gurgle" && RitualSeconds() >= 0 ? 1 : 0;
			var s = System.Math.Max(this.steam, boost);
			if (s > 0.01) DrawSteam(dc, art, turn, t, s, boost);
		}
		if (spec.Drip is not null) DrawDrip(dc, art, turn, t);
		if (spec.Sand is not null) DrawSand(dc, art, turn, t);
		if (spec.Burner is not null && Burning() > 0) DrawBurner(dc, art, turn, t);
		rev.Draw(dc, art, turn);
		if (spec.Mist is not null) DrawMist(dc, art, turn, t);
		if (spec.Bubbles is not null) DrawBubbles(dc, art, turn, t);
		if (spec.Drops is not null) DrawDrops(dc, art, turn, t);
		if (spec.Mirror is not null) DrawMirror(dc, art, turn, t);
		if (spec.Twinkle is not null) DrawTwinkle(dc, art, turn, t);
		if (spec.Glints is not null) DrawGlints(dc, art, turn, t);
		if (spec.Moves) DrawBits(dc, art, turn, t);
	}

	// How far flame i is out (0..1): blown out, then relit at its own moment.
	private double Out(int i)
	{
		var t = RitualSeconds();
		if (t < 0 || (spec.Ritual != "blow" && spec.Ritual != "menorah")) return 0;
		var lit = RelightAt(i);
		// Goes fully out in 0.15 s and comes back over 0.35 s after its relight time.
		return t < lit
			? System.Math.Min(1, t / 0.15)
			: System.Math.Max(0, 1 - (t - lit) / 0.35);
	}

	private double RelightAt(int i)
	{
		if (spec.Ritual != "menorah") return 3.0;
		var sh = spec.Flames.Length / 2;
		// The middle flame relights first at 2.0 s; the others follow 0.38 s apart from 2.7 s,
		// skipping the middle index. With 9 flames, index 3 relights at 3.84 s and index 5 at 4.22
		// s.
		return i == sh ? 2.0 : 2.7 + (i < sh ? i : i - 1) * 0.38;
	}

	// 0..1 while the burner is lit: quick to flare up, fading out at the end.
	private double Burning()
	{
		if (spec?.Ritual != "burner") return 0;
		var t = RitualSeconds();
		// Full after 0.1 s and fading over the last 0.4 s before 1.8 s, the ritual's length; for
		// example at t = 1.6 s it is 0.5.
		return t < 0 ? 0 : System.Math.Min(1, System.Math.Min(t / 0.10, (1.8 - t) / 0.4));
	}

	private void DrawFlame(DrawingContext dc, Rect art, double turn, double t, int i)
	{
		var f = spec.Flames[i];
		var x = Bx(art, f[0], turn);
		var baseY = By(art, f[1]);
		var dead = Out(i);
		var ritualTime = RitualSeconds();

		// Blown out: a brief glow at the wick, smoke rising off it, and a flash as it relights.
		if (dead > 0 && ritualTime >= 0)
		{
			var lit = RelightAt(i);
			var w = art.Width;
			var glow = System.Math.Max(0, 1 - ritualTime / 1.4) * dead;
			Puff.Draw(dc, x, baseY - 1, w * 0.018, 0xFF7828u, glow);
			const double puffs = 26;
			for (var j = 0; j < puffs; j++)
			{
				var age = j * 0.07;                       // fixed stagger
				// Smoke puffs stop being added at 2.4 s or at the relight time, whichever is
				// sooner, so none appears after the flame is back.
				if (age > ritualTime || age > System.Math.Min(2.4, lit)) break;
				var fr = (ritualTime - age) / 1.8;        // rises .32w over 1.8 s
				if (fr > 1) continue;
				Puff.Draw(dc, x + System.Math.Sin(fr * 7 + j * 0.4 + i) * 0.025 * (0.3 + fr) * w,
					baseY - 2 - fr * 0.32 * w, (0.012 + 0.035 * fr) * w, 0xA5A09Bu, 0.5 * (1 - fr) * System.Math.Min(1, fr / 0.05));
			}
			// A 0.27 s white flash centred on the relight moment, brightest exactly at it.
			if (ritualTime > lit - 0.12 && ritualTime < lit + 0.15)
				Puff.Draw(dc, x, baseY - art.Height * f[2] * 0.3, w * 0.05, 0xFFFFFFu, 1 - System.Math.Abs(ritualTime - lit) / 0.15);
		}
		var height = f[2] * art.Height * (1 - dead);
		if (height <= 0) return;

		// Shakes: fast tremor plus slow sway, per flame.
		var seed = i * 1.7;
		var sway = System.Math.Sin(t * 9.1 + seed) * 0.6 + System.Math.Sin(t * 17.3 + seed * 2) * 0.3 + System.Math.Sin(t * 31.7 + seed) * 0.15;
		var gust = System.Math.Max(0, System.Math.Sin(t * 0.9 + seed * 3) - 0.8) * 5;   // occasionally a proper gust
		var h = height * (1 + 0.12 * sway - 0.25 * gust) * (1 + 0.25 * flutter);   // shaken -> a touch taller; flickers harder
		// The tip sways sideways, more when shaken.
		var cross = h * (0.05 * System.Math.Sin(t * 6.3 + seed) + 0.18 * flutter * System.Math.Sin(t * 23 + seed));
		dc.PushTransform(new TranslateTransform(x, baseY));
		dc.PushTransform(new RotateTransform(lean * 180 / System.Math.PI));   // lean along the stroke's path
		// A wide warm glow behind the body, the graded body, and a hot core.
		Puff.Draw(dc, 0, -0.45 * h, 0.7 * h, 0xFF9632u, 0.22);
		// With more than three flames each flame is drawn with four beads instead of six, and also
		// loses the blue base below.
		var parts = spec.Flames.Length > 3 ? 3 : 5;       // many flames get fewer beads each
		for (var k = 0; k <= parts; k++)
		{
			var u = k / (double)parts;
			Puff.Draw(dc, cross * u * u, -h * (0.12 + 0.72 * u), h * (0.30 - 0.22 * u), Puff.Mix(spec.FlameColors[0], spec.FlameColors[1], u), 0.85 - 0.4 * u);
		}
		// The core, pulsing with the flicker.
		Puff.Draw(dc, 0, -h * 0.22, h * 0.14, spec.FlameColors[2], 0.75 + 0.25 * sway);
		if (parts > 3) Puff.Draw(dc, 0, -0.05 * h, 0.09 * h, 0x78A0FFu, 0.4);
		// One Pop for each of the two pushed transforms; the pushes and pops must stay paired.
		dc.Pop();
		dc.Pop();
	}

	// A stick of incense: a glowing tip and a wisp of smoke curling up off it.

	private void DrawIncense(DrawingContext dc, Rect art, double turn, double t, int i)
	{
		var f = spec.Incense[i];
		var x = Bx(art, f[0], turn);
		var y = By(art, f[1]);
		var w = art.Width;
		Puff.Draw(dc, x, y, w * 0.012, 0xFF6E28u, 0.7 + 0.3 * System.Math.Sin(t * 2.3 + i * 2));
		// A puff every 0.09 s over the last 3.2 s: rise, drift side to side, fade
		for (var n = (long)System.Math.Ceiling((t - 3.2) / 0.09); n * 0.09 <= t; n++)
		{
			var age = (t - n * 0.09) / 3.2;
			Puff.Draw(dc, x + System.Math.Sin(age * 9 + i * 2.1) * 0.03 * age * w + System.Math.Sin(t * 0.7 + i) * 0.02 * age * w,
				y - age * 0.42 * w, (0.008 + 0.03 * age) * w, 0x969CAAu, 0.6 * System.Math.Min(1, age / 0.08) * (1 - age));
		}
	}

	// A kettle spout: warm mist rising from just above the spout (and a rolling boil
	// on a gurgle), thinning out as it climbs.

	private void DrawSteam(DrawingContext dc, Rect art, double turn, double t, double strength, double boost)
	{
		var s = spec.Steam;
		var w = art.Width;
		var x = Bx(art, s[0], turn);
		var y = By(art, s[1]);
		var life = 2.6 - boost;                                  // a boil bubbles faster and higher
		// For a spread of 0.24 the interval is 0.12 / 2^0.6, about 0.079 s; a gurgle boost then
		// makes it three times shorter.
		var rate = 0.12 / System.Math.Pow(System.Math.Max(1, s[2] / 0.12), 0.6) / (1 + 2 * boost);   // a wider spout puffs more often
		// Same slot scheme as the incense; Noise(n, ...) keys each puff's jitter to its slot, so a
		// puff keeps its place from frame to frame.
		for (var n = (long)System.Math.Ceiling((t - life) / rate); n * rate <= t; n++)
		{
			var age = (t - n * rate) / life;
			var jit = Puff.Noise(n, 1) - 0.5;
			var phase = Puff.Noise(n, 2) * 2 * System.Math.PI;
			Puff.Draw(dc, x + (jit * s[2] + System.Math.Sin(age * 4.5 + phase) * 0.035 * (0.4 + age)) * w,
				y - age * (1.2 - 0.3 * age) * s[3] * w * (1 + boost * 0.6), (0.03 + 0.075 * age) * w, 0xFFFCF6u,
				strength * s[4] * (0.5 + 0.3 * boost) * System.Math.Min(1, age / 0.15) * System.Math.Pow(1 - age, 1.5));
		}
	}

	// A drip: a bead grows under the tap, falls into the cup below and splashes.

	private void DrawDrip(DrawingContext dc, Rect art, double turn, double t)
	{
		// One drop every 1.3 s.
		var p = spec.Drip;
		var w = art.Width;
		var x = Bx(art, p[0], turn);
		var yTap = By(art, p[1]);
		var yCup = By(art, p[2]);
		// The phase within the 1.3 s cycle: bead for 75%, fall for 13%, splash for the last 12%.
		var f = t % 1.3 / 1.3;
		if (f < 0.75)    // hanging: the bead grows
		{
			var drop = (0.004 + 0.011 * f / 0.75) * w;
			Puff.Draw(dc, x, yTap + drop * 0.8, drop * 1.6, 0x462412u, 0.95);
			Puff.Draw(dc, x - drop * 0.3, yTap + drop * 0.5, drop * 0.45, 0xFFFFFFu, 0.6);
		}
		else if (f < 0.88)   // falling: accelerating into the cup
		{
			var fall = (f - 0.75) / 0.13;
			// Squared progress gives an accelerating fall from the tap to the cup.
			var y = yTap + (yCup - yTap) * fall * fall;
			var d = 0.012 * w;
			Puff.Draw(dc, x, y, d * 1.5, 0x462412u, 0.95);
			Puff.Draw(dc, x - d * 0.3, y - d * 0.3, d * 0.4, 0xFFFFFFu, 0.6);
		}
		else             // splashing in the cup
		{
			var q = (f - 0.88) / 0.12;
			Puff.Draw(dc, x, yCup, (0.01 + 0.04 * q) * w, 0xFFE6C8u, 0.5 * (1 - q));
		}
	}

	// An hourglass: fine grains trickle from the neck down to the bottom, glinting where they land.

	private void DrawSand(DrawingContext dc, Rect art, double turn, double t)
	{
		// A grain every 0.012 s, each taking 0.32 s to fall.
		var s = spec.Sand;
		var w = art.Width;
		var x = Bx(art, s[0], turn);
		var yTop = By(art, s[1]);
		var yBottom = By(art, s[2]);
		const double fall = 0.32;
		// About 27 grains are in flight at once, each a time slot of 0.012 s falling for 0.32 s.
		for (var n = (long)System.Math.Ceiling((t - fall) / 0.012); n * 0.012 <= t; n++)
		{
			var age = (t - n * 0.012) / fall;
			Puff.Draw(dc, x + (Puff.Noise(n, 3) - 0.5) * 0.008 * w * (0.3 + age), yTop + (yBottom - yTop) * age * age,
				0.007 * w, spec.SandColor, 0.95);
		}
		for (var k = 0; k < 3; k++) Puff.Draw(dc, x + (k - 1) * 0.035 * w, yBottom + 0.006 * w * System.Math.Abs(k - 1),
			0.014 * w, 0xFFFFFFu, System.Math.Max(0, System.Math.Sin(t * 5 + k * 2.1)) * 0.8);
	}

	// A searchlight beam sweeping side to side; the bulb flares as it faces the front.

	private void DrawBeam(DrawingContext dc, Rect art, double turn, double t)
	{
		var b = spec.Beam;
		var w = art.Width;
		var x = Bx(art, b[0], turn);
		var y = By(art, b[1]);
		// The length and brightness follow cos, so the beam fades to nothing as it passes the
		// middle.
		var sweep = System.Math.Cos(t * 0.9);                    // -1..1, full left to full right
		var dir = System.Math.Sin(t * 0.9);
		var max = 0.42 * w * sweep;
		for (var k = 1; k <= 10; k++)
		{
			var f = k / 10.0;
			Puff.Draw(dc, x + max * f, y, (0.02 + 0.07 * f) * w, 0xFFF6CDu, 0.6 * (1 - f * 0.8) * System.Math.Abs(sweep));
			Puff.Draw(dc, x + max * f, y, (0.01 + 0.025 * f) * w, 0xFFFFFFu, 0.5 * (1 - f) * System.Math.Abs(sweep));
		}
		// The bulb flares when the beam faces the front
		var flare = System.Math.Pow(System.Math.Max(0, dir), 6);
		Puff.Draw(dc, x, y, (0.06 + 0.1 * flare) * w, 0xFFF6CDu, 0.4 + 0.5 * flare);
	}

	// A burner: a short, fierce flame, lit by a tap.

	private void DrawBurner(DrawingContext dc, Rect art, double turn, double t)
	{
		var a = Burning();
		var flame = 1 + 0.15 * System.Math.Sin(t * 37) * System.Math.Sin(t * 13);
		var b = spec.Burner;
		var x = Bx(art, b[0], turn);
		var y = By(art, b[1]);
		var h = art.Height * 0.2 * a * flame;
		Puff.Draw(dc, x, y - h * 0.45, h * 0.7, 0xFF9632u, 0.45 * a);   // warm glow behind the flame
		const int parts = 10;
		for (var k = 0; k <= parts; k++)
		{
			var u = k / (double)parts;
			Puff.Draw(dc, x + System.Math.Sin(t * 40 + k) * 0.1 * h * u, y - h * u,
				h * (0.3 - 0.18 * u), Puff.Mix(0xFFF0AAu, 0xFF781Eu, u), 0.95 * (1 - 0.35 * u));
		}
		Puff.Draw(dc, x, y, h * 0.08, 0x82AAFFu, 0.7 * a);              // the hot blue base
		Puff.Draw(dc, x, y - h * 0.18, h * 0.1, 0xFFFAE1u, 0.9 * a);
	}

	// The sparkle charms: Twinkle is a set of points lit at random, in a chase or all pulsing
	// together; Glints flash at their points in turn, one round every `every` seconds.

	private void DrawTwinkle(DrawingContext dc, Rect art, double turn, double t)
	{
		var s = spec.Twinkle;
		var colours = FxData.Colors(s, "colors", [0xFFE696u]);
		var r = FxData.F(s, "r", 0.03) * art.Width;
		var speed = FxData.F(s, "speed", 1.0);
		var mode = FxData.Str(s, "mode") ?? "random";
		var pts = FxData.Grid(s, "points");
		for (var i = 0; i < pts.Length; i++)
		{
			var p = pts[i];
			if (p.Length < 2) continue;
			var k = mode == "chase" ? 0.5 + 0.5 * System.Math.Sin(t * speed * 4 - i * 0.9)
				: mode == "pulse" ? 0.55 + 0.45 * System.Math.Sin(t * speed * 2.5)
				: 0.5 + 0.5 * System.Math.Sin(t * speed * (2.1 + Puff.Noise(i, 7) * 2.4) + Puff.Noise(i, 8) * 6.3);
			var col = colours[i % colours.Length];
			var x = Bx(art, p[0], turn);
			var y = By(art, p[1]);
			// A point star: a soft halo, a hard body, and a white-hot centre.
			Puff.Draw(dc, x, y, r * 2.2, col, 0.35 * k);
			Puff.Draw(dc, x, y, r * 0.8, col, 0.4 + 0.6 * k);
			Puff.Draw(dc, x, y, r * 0.35, 0xFFFFFFu, 0.3 + 0.7 * k);
		}
	}

	private void DrawGlints(DrawingContext dc, Rect art, double turn, double t)
	{
		var s = spec.Glints;
		var every = FxData.F(s, "every", 2.5);
		var pts = FxData.Grid(s, "points");
		for (var i = 0; i < pts.Length; i++)
		{
			var p = pts[i];
			if (p.Length < 2) continue;
			// Each point is offset by 1.7 times its share of the period and lit only for the first
			// 0.55 s of it; an every of 0.55 or less keeps the points always in a flash.
			var phase = (t + i * every / System.Math.Max(1, pts.Length) * 1.7) % every / 0.55;
			if (phase > 1) continue;
			var k = System.Math.Sin(phase * System.Math.PI);
			Sparkle(dc, Bx(art, p[0], turn), By(art, p[1]), (p.Length > 2 ? p[2] : 0.06) * art.Width * k, k);
		}
	}

	// A bright point with a cross of light lines over it.
	private static void Sparkle(DrawingContext dc, double x, double y, double size, double alpha)
	{
		if (size <= 0) return;
		Puff.Draw(dc, x, y, size * 0.45, 0xFFFFFFu, alpha * 0.8);
		var line = alpha * 235.0 / 255;
		Puff.Line(dc, 0xFFFFFAu, line, System.Math.Max(0.6, size * 0.07), x - size, y, x + size, y);
		Puff.Line(dc, 0xFFFFFAu, line, System.Math.Max(0.6, size * 0.07), x, y - size, x, y + size);
		var d = size * 0.45;
		Puff.Line(dc, 0xFFFFFAu, line, System.Math.Max(0.5, size * 0.05), x - d, y - d, x + d, y + d);
		Puff.Line(dc, 0xFFFFFAu, line, System.Math.Max(0.5, size * 0.05), x - d, y + d, x + d, y - d);
	}

	private void DrawBubbles(DrawingContext dc, Rect art, double turn, double t)
	{
		var s = spec.Bubbles;
		var box = FxData.Floats(s, "box");
		if (box is null || box.Length < 4) return;
		var rate = FxData.F(s, "rate", 5);
		var r = FxData.F(s, "r", 0.012) * art.Width;
		var col = FxData.Color(s, "color", 0xFFFFFFu);
		// A zero rate gives an infinite period; the loop below relies on rate being positive.
		var period = 1 / rate;
		const double life = 1.6;
		for (var n = (long)System.Math.Ceiling((t - life) / period); n * period <= t; n++)
		{
			var age = (t - n * period) / life;
			var x = Bx(art, box[0] + (box[2] - box[0]) * Puff.Noise(n, 4), turn) + System.Math.Sin(age * 9 + n) * r * 0.8;
			var y = By(art, box[3] + (box[1] - box[3]) * age);
			var size = r * (0.6 + 0.6 * Puff.Noise(n, 5)) * (0.8 + 0.4 * age);
			// The last 7% of a bubble's life is a widening burst that fades out.
			if (age > 0.93) Puff.Draw(dc, x, y, size * 2.2, col, 0.5 * (1 - (age - 0.93) / 0.07));   // the burst
			else
			{
				Puff.Draw(dc, x, y, size, col, 0.65);
				Puff.Draw(dc, x - size * 0.3, y - size * 0.3, size * 0.4, 0xFFFFFFu, 0.95);   // the glint
			}
		}
	}
	// A few droplets running down inside the box, each with a faint trail behind it.

	private void DrawDrops(DrawingContext dc, Rect art, double turn, double t)
	{
		var s = spec.Drops;
		var box = FxData.Floats(s, "box");
		if (box is null || box.Length < 4) return;
		var n = (int)FxData.F(s, "n", 6);
		var w = art.Width;
		for (var i = 0; i < n; i++)
		{
			var period = 4 + Puff.Noise(i, 9) * 4;
			var prog = ((t + Puff.Noise(i, 10) * period) % period) / period;
			// The column is drawn again from a new noise value each time the period rolls over, so
			// a drop runs down a different track on every pass.
			var x = box[0] + (box[2] - box[0]) * Puff.Noise(i + (long)(t / period) * 31, 11);
			var y0 = box[1] + (box[3] - box[1]) * 0.35 * Puff.Noise(i, 12);
			// A drop holds still for 70% of its period, then runs to the bottom of the box with a
			// squared, accelerating ease.
			var y = y0 + (box[3] - y0) * (prog < 0.7 ? 0 : (prog - 0.7) / 0.3) * ((prog - 0.7) / 0.3);
			var bx = Bx(art, x, turn);
			var size = (0.008 + 0.006 * Puff.Noise(i, 13)) * w;
			if (prog > 0.7) Puff.Draw(dc, bx, (By(art, y) + By(art, y0)) / 2, size * 0.5, 0xFFFFFFu, 0.25);   // the trail
			Puff.Draw(dc, bx, By(art, y), size, 0xE6F5FFu, 0.5);
			Puff.Draw(dc, bx - size * 0.3, By(art, y) - size * 0.35, size * 0.35, 0xFFFFFFu, 0.9);
		}
	}
	// A soft patch of mist wandering somewhere over the figure.

	private void DrawMist(DrawingContext dc, Rect art, double turn, double t)
	{
		var m = spec.Mist;
		var c = FxData.Point(m, "c", 0.5, 0.5);
		var rx = FxData.F(m, "rx", 0.25) * art.Width;
		var ry = FxData.F(m, "ry", 0.17) * art.Height;
		var col = FxData.Color(m, "color", 0xC8B4FFu);
		var cx = Bx(art, c[0], turn);
		var cy = By(art, c[1]);
		// Shaking the figure stirs the mist faster.
		var now = t * (0.4 + 2 * flutter);
		const int lobes = 9;
		for (var k = 0; k < lobes; k++)
		{
			var a = now * (0.7 + 0.1 * k) + k * 0.7;
			var rr = 0.25 + 0.5 * Puff.Noise(k, 14);
			Puff.Draw(dc, cx + System.Math.Cos(a) * rx * rr, cy + System.Math.Sin(a * 0.8) * ry * rr,
				System.Math.Min(rx, ry) * 0.45, col, 0.22 + 0.1 * System.Math.Sin(t * 1.7 + k));
		}
	}
	// A mirror ball: rows of facets turning round, each flashing as it faces the front.

	private void DrawMirror(DrawingContext dc, Rect art, double turn, double t)
	{
		var m = spec.Mirror;
		var c = FxData.Point(m, "c", 0.5, 0.55);
		var r = FxData.F(m, "r", 0.35) * art.Width;
		var cx = Bx(art, c[0], turn);
		var cy = By(art, c[1]);
		uint[] warm = [0xFFFFFFu, 0xFFD2F0u, 0xC8E6FFu, 0xFFF0C8u];
		for (var j = -3; j <= 3; j++)
		{
			var ring = j * 0.38;
			const int per = 10;
			for (var i = 0; i < per; i++)
			{
				var a = i * (2 * System.Math.PI) / per + t * 0.9 + j * 0.3;
				var front = System.Math.Cos(a) * System.Math.Cos(ring);
				// Only facets within about 21 degrees of the front, where the cosine product is at
				// least 0.93, flash.
				if (front < 0.93) continue;
				var k = (front - 0.93) / 0.07;
				var x = cx + System.Math.Sin(a) * System.Math.Cos(ring) * r;
				var y = cy + System.Math.Sin(ring) * r;
				Sparkle(dc, x, y, r * 0.16 * k, k);
				// A coloured glow behind the flash.
				Puff.Draw(dc, x, y, r * 0.12, warm[(i + j + 8) % warm.Length], 0.5 * k);
			}
		}
	}
	// Everything that travels - the snow, the bugs, the petals, the embers and the drag trail.

	private void MoveBits(double dt)
	{
		var s = spec;
		if (motes is null)
		{
			motes = new List<Mote>();
			// At most 60 motes; snow defaults to 40, fireflies to 7.
			if ((s.Snow ?? s.Fireflies) is { } swarm)
			{
				var c = FxData.Point(swarm, "c", 0.5, 0.5);
				var rx = FxData.F(swarm, "rx", 0.2);
				var ry = FxData.F(swarm, "ry", 0.2);
				// The count is capped at 60; snow defaults to 40 and fireflies to 7.
				for (var j = 0; j < System.Math.Min(60, (int)FxData.F(swarm, "n", s.Snow is not null ? 40 : 7)); j++)
				{
					var a = Puff.R() * 2 * System.Math.PI;
					var rr = System.Math.Sqrt(Puff.R());
					motes.Add(new Mote
					{
						X = c[0] + System.Math.Cos(a) * rr * rx,
						Y = s.Snow is not null ? c[1] + ry * Puff.R(0.55, 0.95) : c[1] + System.Math.Sin(a) * rr * ry,   // snow starts settled near the bottom; the bugs start anywhere
						Life = double.MaxValue, Seed = Puff.R(),
					});
				}
			}
		}

		// The figure's own acceleration, turned into its own frame, does the shaking
		var body = System.Math.Max(1, Size());
		var turn = Angle();
		// The acceleration is turned into the figure's frame and divided by its size, so a small
		// figure is shaken harder by the same motion.
		var k = -(acc.X * System.Math.Cos(turn) + acc.Y * System.Math.Sin(turn)) / body;     // push backward -> drift back
		var k2 = -(-acc.X * System.Math.Sin(turn) + acc.Y * System.Math.Cos(turn)) / body;
		// Shake is capped at 3.
		var shake = System.Math.Min(3, System.Math.Sqrt(k * k + k2 * k2) / 15);

		// Snow: falls and rocks with the ride - shaken snow drifts off a little sideways.
		if (s.Snow is not null) MoveSwarm(s.Snow, dt, k, k2, shake, true);
		if (s.Fireflies is not null) MoveSwarm(s.Fireflies, dt, k, k2, shake, false);
		// Petals take precedence; when both are given, embers are neither spawned nor drawn.
		if (s.Petals is not null || s.Embers is not null) MoveFalling(dt);
		if (s.Trail is not null) MoveTrail(dt);
	}

	private void MoveSwarm(JsonElement? o, double dt, double ax, double ay, double shake, bool snow)
	{
		var c = FxData.Point(o, "c", 0.5, 0.5);
		var rx = FxData.F(o, "rx", 0.2);
		var ry = FxData.F(o, "ry", 0.2);
		foreach (var m in motes)
		{
			if (snow)
			{
				m.Vx += (ax * 0.05 + (Puff.R() - 0.5) * shake * 2) * dt;
				m.Vy += (ay * 0.05 + (Puff.R() - 0.5) * shake * 2 + 0.06) * dt;   // snow sinks slowly
				// Exponential damping, whatever the step size.
				var keep = System.Math.Exp(-1.8 * dt);
				m.Vx *= keep;
				// Snow falls no faster than 0.04 plus twice its sideways speed and a tenth of the
				// shake, so it stays slow unless stirred.
				m.Vy = System.Math.Min(m.Vy * keep, 0.04 + System.Math.Abs(m.Vx) * 2 + shake * 0.1);
			}
			else
			{
				m.Vx += (System.Math.Sin(m.Seed * 50 + m.Age * 1.3) * 0.05 + ax * 0.02) * dt * 4;   // wander, with a nudge
				m.Vy += (System.Math.Cos(m.Seed * 70 + m.Age * 1.1) * 0.05 + ay * 0.02) * dt * 4;
				var keep = System.Math.Exp(-2 * dt);
				m.Vx *= keep;
				m.Vy *= keep;
				m.Age += dt;
			}
			m.X += m.Vx * dt;
			m.Y += m.Vy * dt;
			// Stay inside the ellipse, bouncing softly off its edge
			var dx = (m.X - c[0]) / rx;
			var dy = (m.Y - c[1]) / ry;
			var d = System.Math.Sqrt(dx * dx + dy * dy);
			// Pulled back to 95% of the ellipse radius, with the velocity reversed at 30%.
			if (d > 0.95)
			{
				m.X = c[0] + dx / d * 0.95 * rx;
				m.Y = c[1] + dy / d * 0.95 * ry;
				m.Vx *= -0.3;
				m.Vy *= -0.3;
			}
		}
	}
	// Petals fall inside their box as a slow, swaying fall; embers rise from their point.

	private void MoveFalling(double dt)
	{
		var s = spec;
		var petals = s.Petals is not null;
		var o = petals ? s.Petals : s.Embers;
		// Petals: one every two seconds; embers: four a second - both far more while the figure is shaken.
		debt += FxData.F(o, "rate", petals ? 0.5 : 4) * (1 + 6 * flutter) * dt;
		// The 60 cap is shared with the other motes in the same list.
		while (debt >= 1 && motes.Count < 60)
		{
			if (petals)
			{
				var box = FxData.Floats(o, "box");
				var b = box is not null && box.Length >= 4 ? box : new[] { 0.3, 0.3, 0.7, 0.5 };
				motes.Add(new Mote
				{
					X = Puff.R(b[0], b[2]), Y = Puff.R(b[1], b[3]),
					Vx = (Puff.R() - 0.5) * 0.05, Vy = 0.03, Life = Puff.R(2.5, 3.5), Seed = Puff.R(),
				});
			}
			else
			{
				var at = FxData.Point(o, "at", 0.5, 0.5);
				var spread = FxData.F(o, "spread", 0.08);
				motes.Add(new Mote
				{
					X = at[0] + (Puff.R() - 0.5) * spread, Y = at[1] + (Puff.R() - 0.5) * spread * 0.5,
					Vx = (Puff.R() - 0.5) * 0.04, Vy = -0.08 - Puff.R() * 0.06, Life = Puff.R(1.2, 2.0), Seed = Puff.R(),
				});
			}
			debt--;
		}
		// Leftover credit is capped at one, so a long pause or a full list never releases a burst
		// later.
		debt = System.Math.Min(debt, 1);
		for (var i = motes.Count - 1; i >= 0; i--)
		{
			var m = motes[i];
			m.Age += dt;
			if (m.Age >= m.Life) { motes.RemoveAt(i); continue; }
			m.X += (m.Vx + System.Math.Sin(m.Age * 3 + m.Seed * 10) * (petals ? 0.06 : 0.03)) * dt;
			m.Y += m.Vy * dt;
			if (petals) m.Vy = System.Math.Min(m.Vy + 0.04 * dt, 0.09);
		}
	}

	// The drag trail: sparks dropped at the tip while dragged, each fading over 0.7 s.

	private void MoveTrail(double dt)
	{
		for (var i = trail.Count - 1; i >= 0; i--)
		{
			var e = trail[i];
			e.age += dt;
			if (e.age > 0.7) trail.RemoveAt(i);
			else trail[i] = e;
		}
		// The trail shares debt with the petal and ember spawner, so both feed from and drain the
		// same credit.
		debt += vel.Length / 12 * dt;   // one speck every 12 px of dragging
		var at = FxData.Point(spec.Trail, "at", 0.5, 0.2);
		var colours = FxData.Colors(spec.Trail, "colors", [0xFFFFFFu, 0xFFDC8Cu]);
		while (debt >= 1 && trail.Count < 60)
		{
			var p = ScreenPoint(at[0], at[1]);
			// Stored in screen space with a ±3 px jitter, so the sparks stay where they were
			// dropped while the figure moves; ToBody converts them when drawn.
			trail.Add((p.X + (Puff.R() - 0.5) * 6, p.Y + (Puff.R() - 0.5) * 6, 0, Puff.Pick(colours)));
			debt--;
		}
		// Capped at two, so a fast drag against the 60 limit does not store up sparks.
		debt = System.Math.Min(debt, 2);
	}

	// The specks: snow and bugs in their ellipse, petals falling, embers rising, the drag trail.

	private void DrawBits(DrawingContext dc, Rect art, double turn, double t)
	{
		var s = spec;
		var w = art.Width;
		if (motes is not null && (s.Snow ?? s.Fireflies) is { } swarm)
		{
			var col = FxData.Color(swarm, "color", s.Snow is not null ? 0xFFFFFFu : 0xD7FF6Eu);
			var c = FxData.Point(swarm, "c", 0.5, 0.5);
			var rx = FxData.F(swarm, "rx", 0.2) * w;
			var ry = FxData.F(swarm, "ry", 0.2) * art.Height;
			// The clip's width scales with the absolute value of turn and is never allowed to
			// reach zero, since a zero-width ellipse would hide everything.
			dc.PushClip(new EllipseGeometry(new Point(Bx(art, c[0], turn), By(art, c[1])), System.Math.Max(0.01, rx * System.Math.Abs(turn)), ry));
			foreach (var m in motes)
			{
				var x = Bx(art, m.X, turn);
				var y = By(art, m.Y);
				if (s.Snow is not null) Puff.Draw(dc, x, y, w * (0.008 + 0.008 * m.Seed), col, 0.85);
				else
				{
					// A bug blinks at its own intervals, dim between flashes.
					var blink = System.Math.Max(0, System.Math.Sin(t * (1.5 + m.Seed) + m.Seed * 20));
					Puff.Draw(dc, x, y, w * 0.05, col, 0.35 * blink);
					Puff.Draw(dc, x, y, w * 0.012, 0xFAFFC8u, 0.3 + 0.7 * blink);
				}
			}
			dc.Pop();
		}
		else if (motes is not null && (s.Petals ?? s.Embers) is { } rising)
		{
			var col = FxData.Color(rising, "color", s.Petals is not null ? 0xFFBED2u : 0xFF9632u);
			foreach (var m in motes)
			{
				// Fades in over 0.2 s and out over the last 0.6 s of life.
				var a = System.Math.Min(1, m.Age / 0.2) * System.Math.Min(1, (m.Life - m.Age) / 0.6);
				var x = Bx(art, m.X, turn);
				var y = By(art, m.Y);
				if (s.Petals is not null)
				{
					var spin = System.Math.Abs(System.Math.Cos(m.Age * 4 + m.Seed * 6));   // the tumble, seen edge-on
					// A petal: an ellipse turned about its own centre.
					dc.PushTransform(new TranslateTransform(x, y));
					dc.PushTransform(new RotateTransform(m.Seed * 360 + m.Age * 90));
					// The 0.6 px floor keeps an edge-on petal visible.
					dc.DrawEllipse(Puff.Solid(col, a * 230.0 / 255), null, new Point(), w * 0.03, w * 0.017 * spin + 0.6);
					dc.Pop();
					dc.Pop();
				}
				else
				{
					Puff.Draw(dc, x, y, w * 0.018, col, 0.9 * a);
					Puff.Draw(dc, x, y, w * 0.006, 0xFFF0C8u, a);
				}
			}
		}
		for (var i = 0; i < trail.Count; i++)
		{
			var e = trail[i];
			var p = ToBody(new Point(e.x, e.y));
			var fade = 1 - e.age / 0.7;
			Puff.Draw(dc, p.X, p.Y, w * 0.03 * fade, e.rgb, 0.6 * fade);
			// Every third spark also gets a cross of light.
			if (i % 3 == 0) Sparkle(dc, p.X, p.Y, w * 0.035 * fade, fade);
		}
	}
}
