/*
 * Drives the charm simulation in fixed 1/60 s steps and checks what it exposes: the rest pose,
 * recovery from impulses, drags, throws, the ritual and drop-in motions, one huge time step, and a
 * poke. Every test starts from Hung, which calls Configure before any other member. Each test then
 * reads only Center, Angle, Yaw, Settled, Dragging and RopePoints.
 */
using LuckyCharm;
using Xunit;

public class PhysicsTests
{
    // A 600 by 800 frame with the thread hung from the middle of the top edge, 150 px long, and a
    // 148 px charm whose loop sits 0.02 and whose centre of mass sits 0.5 of its size below its top.
    static Physics Hung()
    {
        var physics = new Physics();
        physics.Configure(600, 800, 300, 0, 148, 150, 0.02, 0.5);
        return physics;
    }

    /// <summary>
    /// Stops early once Settled turns true, so a test that asserts Settled afterwards only needs
    /// the motion to die out within the given seconds.
    /// </summary>
    static void Run(Physics physics, double seconds)
    {
        for (double t = 0; t < seconds && !physics.Settled; t += 1 / 60.0) physics.Tick(1 / 60.0);
    }

    /// <summary>
    /// Distance from the anchor at (300, 0) to the thread's last point, the loop; at rest it equals
    /// the thread length of 150.
    /// </summary>
    static double Reach(Physics physics)
    {
        var (x, y) = physics.RopePoints[^1];
        return Math.Sqrt((x - 300) * (x - 300) + y * y);
    }

    [Fact]
    public void HangsAtRestStraightBelowTheAnchor()
    {
        var physics = Hung();
        Assert.True(physics.Settled);
        // The loop hangs 150 below the anchor, and the centre of mass sits 0.5 - 0.02 = 0.48 of
        // 148 below the loop, so Y = 150 + 71.04 = 221.04.
        Assert.Equal((300, 150 + 0.48 * 148), physics.Center);
        Assert.Equal(0, physics.Angle);
        Assert.Equal(0, physics.Yaw);
        // The thread runs straight from the anchor to the loop.
        var rope = physics.RopePoints;
        Assert.Equal((300, 0), rope[0]);
        Assert.Equal(150, rope[^1].Y, 6);
        Assert.All(rope, p => Assert.Equal(300, p.X, 6));
    }

    [Fact]
    public void AnImpulseMovesItAndItSettlesBackNearRest()
    {
        var physics = Hung();
        physics.Impulse(400, 0, 2, 3);
        Assert.False(physics.Settled);
        physics.Tick(0.1);
        Assert.True(physics.Center.X > 310);
        Run(physics, 20);
        Assert.True(physics.Settled);
        Assert.InRange(physics.Center.X, 299, 301);
        // 220 to 222 brackets the rest height of 221.04 worked out for Hung.
        Assert.InRange(physics.Center.Y, 220, 222);
        Assert.Equal(0, physics.Angle, 1);
        Assert.Equal(0, physics.Yaw, 1);
    }

    [Fact]
    public void AGrabAndDragCarriesItAndTheThreadKeepsItWithinReach()
    {
        var physics = Hung();
        // (300, 221) is the rest centre, so the grab lands on the charm itself.
        physics.Grab(300, 221);
        physics.Drag(360, 180);
        for (int i = 0; i < 60; i++) physics.Tick(1 / 60.0);
        Assert.True(physics.Dragging);
        Assert.False(physics.Settled);
        Assert.Equal(360, physics.Center.X, 0);
        Assert.Equal(180, physics.Center.Y, 0);
        // Dragged far past the thread's length, the loop stays on it.
        physics.Drag(590, 790);
        for (int i = 0; i < 60; i++) physics.Tick(1 / 60.0);
        // The drag target (590, 790) lies about 841 px from the anchor, far beyond 150, yet the
        // loop is held to the thread length within 0.5 px.
        Assert.True(Reach(physics) <= 150.5);
        Assert.True(Reach(physics) > 149);
        physics.Release();
        Assert.False(physics.Dragging);
        Run(physics, 30);
        Assert.True(physics.Settled);
    }

    [Fact]
    public void TheThreadGoesSlackWhenTheCharmIsThrownUp()
    {
        var physics = Hung();
        // Throwing straight up moves the loop toward the anchor, so the reach drops under the
        // length while the thread itself must not shrink.
        physics.Impulse(0, -900, 0, 0);
        physics.Tick(0.1);
        Assert.True(Reach(physics) < 140);
        // Slack, it sags by as much as keeps it the thread's length.
        var rope = physics.RopePoints;
        double length = 0;
        for (int i = 1; i < rope.Length; i++)
            length += Math.Sqrt(Math.Pow(rope[i].X - rope[i - 1].X, 2) + Math.Pow(rope[i].Y - rope[i - 1].Y, 2));
        // Summed over all segments, the sagging polyline still measures 150 to the nearest pixel.
        Assert.Equal(150, length, 0);
    }

    [Fact]
    public void RitualAndDropInStartMotionThatSettles()
    {
        var physics = Hung();
        physics.Ritual("nazar");
        Assert.False(physics.Settled);
        double turned = 0;
        for (int i = 0; i < 60 * 20 && !physics.Settled; i++)
        {
            physics.Tick(1 / 60.0);
            turned = Math.Max(turned, Math.Abs(physics.Yaw));
        }
        // A Yaw of more than 5 at some step shows the ritual spun the charm, yet it still returns
        // to 0 before settling.
        Assert.True(turned > 5);
        Assert.True(physics.Settled);
        Assert.Equal(0, physics.Yaw, 1);

        physics.DropIn();
        // DropIn starts the charm above its hanging height, here above even the loop's rest Y of
        // 150.
        Assert.True(physics.Center.Y < 150);
        Run(physics, 20);
        Assert.True(physics.Settled);
        Assert.InRange(physics.Center.Y, 220, 222);
    }

    [Fact]
    public void ALongFrameDoesNotBlowItUpAndStaysInTheFrame()
    {
        var physics = Hung();
        physics.Impulse(5000, 3000, 40, 0);
        // One 5 s step after a large impulse must not overshoot. The centre stays half the 148 px
        // charm, 74 px, inside each edge of the 600 by 800 frame, giving 74 to 526 and 74 to 726.
        physics.Tick(5);
        Assert.InRange(physics.Center.X, 74, 526);
        Assert.InRange(physics.Center.Y, 74, 726);
        Assert.True(Reach(physics) <= 150.5);
    }

    [Fact]
    public void APokeOffCentrePushesAwayAndRolls()
    {
        var physics = Hung();
        // Poking 40 px right of the rest centre pushes the charm left and gives a positive Angle
        // and Yaw.
        physics.Poke(340, 221);
        physics.Tick(1 / 60.0);
        Assert.True(physics.Center.X < 300);
        Assert.True(physics.Angle > 0);
        Assert.True(physics.Yaw > 0);
    }
}
