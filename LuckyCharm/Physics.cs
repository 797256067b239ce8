namespace LuckyCharm;

// The charm's motion: a thread hung from a point with the charm's loop at its end, simulated in 2D.
// The charm is a rigid body that rolls about its loop (Angle) and turns about the thread (Yaw) with
// a spring of its own. Pure math, like Touch: plain doubles and tuples, in the frame's pixels with y
// pointing down.
public sealed class Physics
{
    // Gravity in px/s². A 220 px pendulum then swings back and forth in about two seconds.
    const double Gravity = 2200;
    // The longest step the motion takes at once; a longer frame is cut into slices of this.
    const double Slice = 1.0 / 240;
    // The thread is drawn and hit-tested through this many segments.
    const int Segments = 16;
    // The turn about the thread is a damped spring, about half of critical.
    const double YawSpring = 20, YawDamping = 4.5;

    double width, height, anchorX, anchorY, length, loopY;
    double x, y, vx, vy, angle, spin, yaw, twist;
    // Where the turn spring rests. A ritual moves it a whole turn on, so the charm turns once
    // round and settles facing front again.
    double yawRest;
    // While held: the grabbed point in the charm's own unturned frame, and where the pointer is.
    (double X, double Y)? grab;
    (double X, double Y) hold;
    // How long the motion has stayed below the resting speeds.
    double still;

    public double Size { get; private set; } = 148;
    public double MassY { get; private set; } = 0.5;
    public (double X, double Y) Center => (x, y);
    public double Angle => angle;
    public double Yaw => yaw;
    public bool Settled { get; private set; } = true;
    public bool Dragging => grab is not null;

    /// <summary>
    /// Moving the hanging point wakes the motion, so the charm follows it through the simulation.
    /// </summary>
    public double AnchorX
    {
        get => anchorX;
        set { anchorX = value; Wake(); }
    }

    /// <summary>
    /// From the centre of mass up to the loop, along the charm's own axis.
    /// </summary>
    double Arm => (MassY - loopY) * Size;

    /// <summary>
    /// The body's mass is 1, so this is also its moment of inertia about the centre of mass: a
    /// disc of the charm's size.
    /// </summary>
    double Inertia => Size * Size / 8;

    (double X, double Y) Loop => (x + Arm * Math.Sin(angle), y - Arm * Math.Cos(angle));

    public void Configure(double width, double height, double anchorX, double anchorY, double size,
        double length, double loopY, double massY)
    {
        this.width = width;
        this.height = height;
        this.anchorX = anchorX;
        this.anchorY = anchorY;
        Size = size;
        this.length = length;
        this.loopY = loopY;
        MassY = massY;
        grab = null;
        Settle();
    }

    /// <summary>
    /// A new frame, size or length that keeps the motion; the thread takes up the difference.
    /// </summary>
    public void Resize(double width, double height, double size, double length)
    {
        this.width = width;
        this.height = height;
        Size = size;
        this.length = length;
        Wake();
    }

    /// <summary>
    /// Comes to rest at once, hanging straight below the anchor and facing front.
    /// </summary>
    public void Settle()
    {
        x = anchorX;
        y = anchorY + length + Arm;
        angle = yaw = yawRest = 0;
        vx = vy = spin = twist = 0;
        still = 0;
        Walls();
        Settled = true;
    }

    public void Impulse(double vx, double vy, double spin, double twist)
    {
        this.vx += vx;
        this.vy += vy;
        this.spin += spin;
        this.twist += twist;
        Wake();
    }

    public void Grab(double x, double y)
    {
        // The grabbed point is kept in the charm's frame, so the charm turns about it while held.
        double dx = x - this.x, dy = y - this.y, c = Math.Cos(angle), s = Math.Sin(angle);
        grab = (dx * c + dy * s, -dx * s + dy * c);
        hold = (x, y);
        Wake();
    }

    public void Drag(double x, double y)
    {
        hold = (x, y);
        Wake();
    }

    /// <summary>
    /// Letting go keeps whatever speed the hand gave it, so a drag becomes a throw.
    /// </summary>
    public void Release() => grab = null;

    /// <summary>
    /// A quick click pushes the charm away from the point. The further off centre it lands, the
    /// more the charm rolls and turns; a click dead centre only pushes.
    /// </summary>
    public void Poke(double x, double y)
    {
        double dx = this.x - x, dy = this.y - y, d = Math.Sqrt(dx * dx + dy * dy);
        var (ux, uy) = d > 1 ? (dx / d, dy / d) : (0.0, -1.0);
        double off = Math.Clamp((x - this.x) / (Size / 2), -1, 1);
        Impulse(ux * 420, uy * 420, off * 5, off * 7);
    }

    /// <summary>
    /// A swing to one side and a full turn that settle back. The id picks the side and how hard,
    /// so each charm has a ritual of its own.
    /// </summary>
    public void Ritual(string charmId)
    {
        int hash = 0;
        foreach (char c in charmId) hash = hash * 31 + c;
        double side = (hash & 1) == 0 ? 1 : -1;
        yawRest += side * 2 * Math.PI;
        Impulse(side * (300 + (hash >> 1 & 3) * 40), -140, side * 2.5, 0);
    }

    /// <summary>
    /// Falls in from just below its hanging point, a little to one side, so the thread catches it
    /// with a bounce and a swing.
    /// </summary>
    public void DropIn()
    {
        x = anchorX + Size * 0.1;
        y = anchorY + Arm;
        angle = 0.25;
        vx = vy = spin = 0;
        twist = 2;
        Wake();
        Walls();
    }

    void Wake()
    {
        Settled = false;
        still = 0;
    }

    public void Tick(double dt)
    {
        if (Settled && grab is null) return;
        // A stalled frame is capped, and the rest is taken in small slices, so no frame time can
        // make the motion blow up.
        dt = Math.Min(dt, 0.25);
        for (double left = dt; left > 1e-9; left -= Slice) Step(Math.Min(left, Slice));

        // At rest once every speed stays tiny for a moment. The turning point of a swing is slow
        // only for an instant, so it never counts.
        bool quiet = grab is null && Math.Sqrt(vx * vx + vy * vy) < 1.5 && Math.Abs(spin) < 0.02
            && Math.Abs(twist) < 0.03 && Math.Abs(yaw - yawRest) < 0.01;
        still = quiet ? still + dt : 0;
        if (still > 0.4)
        {
            vx = vy = spin = twist = 0;
            // Whole turns are dropped, so the numbers stay small however often the ritual turns it.
            yaw -= yawRest;
            yawRest = 0;
            Settled = true;
        }
    }

    void Step(double h)
    {
        vy += Gravity * h;
        // Air drag, and a stronger damping of the roll while held, so the charm hangs from the hand.
        double drag = Math.Exp(-0.9 * h);
        vx *= drag;
        vy *= drag;
        spin *= Math.Exp(-(grab is null ? 1.2 : 4) * h);
        twist += -YawSpring * (yaw - yawRest) * h;
        twist *= Math.Exp(-YawDamping * h);
        if (grab is { } g) Hold(g);
        Pull();
        x += vx * h;
        y += vy * h;
        angle += spin * h;
        yaw += twist * h;
        Reach();
        Walls();
    }

    /// <summary>
    /// Gives the grabbed point the speed that closes on the pointer, changing both the charm's
    /// speed and its roll as a push at that point would.
    /// </summary>
    void Hold((double X, double Y) g)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        double rx = g.X * c - g.Y * s, ry = g.X * s + g.Y * c;
        // The grabbed point heads for the pointer at 30 times the gap a second, no faster than
        // 6000 px/s.
        double wantX = (hold.X - x - rx) * 30, wantY = (hold.Y - y - ry) * 30;
        double fast = Math.Sqrt(wantX * wantX + wantY * wantY);
        if (fast > 6000) { wantX *= 6000 / fast; wantY *= 6000 / fast; }
        double dvx = wantX - (vx - spin * ry), dvy = wantY - (vy + spin * rx);
        // K maps a push at the point to the change of that point's speed; solving K·p = dv gives
        // the push.
        double i = Inertia;
        double k11 = 1 + ry * ry / i, k12 = -rx * ry / i, k22 = 1 + rx * rx / i;
        double det = k11 * k22 - k12 * k12;
        double px = (k22 * dvx - k12 * dvy) / det, py = (k11 * dvy - k12 * dvx) / det;
        vx += px;
        vy += py;
        spin += (rx * py - ry * px) / i;
    }

    /// <summary>
    /// The taut thread stops the loop moving away from the anchor. A hard catch bounces back a
    /// little; a slow one just stops, so the hanging charm does not jitter.
    /// </summary>
    void Pull()
    {
        var (lx, ly) = Loop;
        double dx = lx - anchorX, dy = ly - anchorY, d = Math.Sqrt(dx * dx + dy * dy);
        if (d < length - 0.05 || d < 1e-9) return;
        double nx = dx / d, ny = dy / d, rx = lx - x, ry = ly - y;
        double away = (vx - spin * ry) * nx + (vy + spin * rx) * ny;
        if (away <= 0) return;
        double cross = rx * ny - ry * nx, weight = 1 + cross * cross / Inertia;
        double pull = away * (away > 60 ? 1.35 : 1) / weight;
        vx -= nx * pull;
        vy -= ny * pull;
        spin -= cross * pull / Inertia;
    }

    /// <summary>
    /// Puts the loop back within the thread's length, moving and turning the charm in the shares
    /// that a pull at the loop would.
    /// </summary>
    void Reach()
    {
        var (lx, ly) = Loop;
        double dx = lx - anchorX, dy = ly - anchorY, d = Math.Sqrt(dx * dx + dy * dy);
        if (d <= length) return;
        double nx = dx / d, ny = dy / d, rx = lx - x, ry = ly - y;
        double cross = rx * ny - ry * nx, weight = 1 + cross * cross / Inertia;
        double gap = (d - length) / weight;
        x -= nx * gap;
        y -= ny * gap;
        angle -= cross * gap / Inertia;
    }

    /// <summary>
    /// Keeps the charm's body inside the frame, bouncing softly off its edges. An axis the charm
    /// does not fit across is left free.
    /// </summary>
    void Walls()
    {
        double half = Size / 2;
        if (width > Size)
        {
            if (x < half) { x = half; vx = Math.Abs(vx) * 0.3; }
            if (x > width - half) { x = width - half; vx = -Math.Abs(vx) * 0.3; }
        }
        if (height > Size)
        {
            if (y < half) { y = half; vy = Math.Abs(vy) * 0.3; }
            if (y > height - half) { y = height - half; vy = -Math.Abs(vy) * 0.3; }
        }
    }

    /// <summary>
    /// The thread from the anchor to the loop. Taut it is straight; slack it sags under its own
    /// weight, by as much as makes it as long as the thread.
    /// </summary>
    public (double X, double Y)[] RopePoints
    {
        get
        {
            var (lx, ly) = Loop;
            double dx = lx - anchorX, dy = ly - anchorY;
            double low = 0, high = Math.Sqrt(dx * dx + dy * dy) < length - 0.5 ? length : 0;
            // The sag's length grows with its depth, so halving the range finds the depth.
            for (int i = 0; i < 30 && high > 0; i++)
            {
                double mid = (low + high) / 2;
                if (Span(dx, dy, mid) < length) low = mid; else high = mid;
            }
            return [.. Enumerable.Range(0, Segments + 1).Select(i => Along(dx, dy, low, i / (double)Segments))];
        }
    }

    (double X, double Y) Along(double dx, double dy, double sag, double t) =>
        (anchorX + dx * t, anchorY + dy * t + 4 * sag * t * (1 - t));

    double Span(double dx, double dy, double sag)
    {
        double total = 0;
        var last = Along(dx, dy, sag, 0);
        for (int i = 1; i <= Segments; i++)
        {
            var next = Along(dx, dy, sag, i / (double)Segments);
            total += Math.Sqrt((next.X - last.X) * (next.X - last.X) + (next.Y - last.Y) * (next.Y - last.Y));
            last = next;
        }
        return total;
    }
}
