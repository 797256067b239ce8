/*
 * Computes where a charm is placed against the taskbar. Resolve uses the edge it is given, or
 * infers one from how far the work area sits inside the bounds, then from the clock's nearest
 * side, and finally defaults to Bottom. It then picks a position along that edge beside the clock,
 * or near the far end when there is no clock, clamps it with ClampAlong, and pins the other
 * coordinate EdgeInset inside the work area.
 */
namespace LuckyCharm.Core;

public static class TaskbarAttachmentLayout
{
    private const double EdgeInset = 8;
    private const double ClockGap = 12;
    private const double EndMargin = 28;
    /// <summary>
    /// With no clock rectangle, the anchor sits this far before the work area's right or bottom
    /// end.
    /// </summary>
    private const double FallbackClockOffset = 44;

    public static TaskbarAttachment Resolve(
        ScreenRect bounds,
        ScreenRect workArea,
        ScreenRect? clockBounds = null,
        TaskbarEdge? knownEdge = null)
    {
        // A caller-supplied edge skips inference entirely, even if the rectangles disagree with
        // it.
        var edge = knownEdge ?? InferEdge(bounds, workArea, clockBounds);
        var along = edge is TaskbarEdge.Top or TaskbarEdge.Bottom
            ? ResolveHorizontalAnchor(bounds, workArea, clockBounds)
            : ResolveVerticalAnchor(bounds, workArea, clockBounds);

        // The second constructor argument is horizontal and the third vertical; the default arm
        // handles Right.
        return edge switch
        {
            TaskbarEdge.Top => new TaskbarAttachment(edge, along, workArea.Top + EdgeInset),
            TaskbarEdge.Bottom => new TaskbarAttachment(edge, along, workArea.Bottom - EdgeInset),
            TaskbarEdge.Left => new TaskbarAttachment(edge, workArea.Left + EdgeInset, along),
            _ => new TaskbarAttachment(edge, workArea.Right - EdgeInset, along)
        };
    }

    private static TaskbarEdge InferEdge(ScreenRect bounds, ScreenRect workArea, ScreenRect? clockBounds)
    {
        // The reserved strip on each side, for example bounds.Bottom 1080 and workArea.Bottom 1040
        // give Bottom 40; Math.Max turns a work area that spills outside the bounds into zero.
        var insets = new Dictionary<TaskbarEdge, double>
        {
            [TaskbarEdge.Top] = Math.Max(0, workArea.Top - bounds.Top),
            [TaskbarEdge.Bottom] = Math.Max(0, bounds.Bottom - workArea.Bottom),
            [TaskbarEdge.Left] = Math.Max(0, workArea.Left - bounds.Left),
            [TaskbarEdge.Right] = Math.Max(0, bounds.Right - workArea.Right)
        };

        var strongest = insets.MaxBy(pair => pair.Value);
        // Gaps of half a unit or less count as no reserved strip.
        if (strongest.Value > 0.5)
        {
            return strongest.Key;
        }

        if (clockBounds is { } clock)
        {
            // The bounds side closest to the clock's centre is taken as the taskbar edge.
            return new Dictionary<TaskbarEdge, double>
            {
                [TaskbarEdge.Top] = Math.Abs(clock.CenterY - bounds.Top),
                [TaskbarEdge.Bottom] = Math.Abs(bounds.Bottom - clock.CenterY),
                [TaskbarEdge.Left] = Math.Abs(clock.CenterX - bounds.Left),
                [TaskbarEdge.Right] = Math.Abs(bounds.Right - clock.CenterX)
            }.MinBy(pair => pair.Value).Key;
        }

        return TaskbarEdge.Bottom;
    }

    private static double ResolveHorizontalAnchor(
        ScreenRect bounds,
        ScreenRect workArea,
        ScreenRect? clockBounds)
    {
        // A clock in the far half puts the anchor before it, otherwise after it; for example
        // clock.Left 1800 with its centre right of the bounds centre gives 1788.
        var preferred = clockBounds is not { } clock
            ? workArea.Right - FallbackClockOffset
            : clock.CenterX >= bounds.CenterX
                ? clock.Left - ClockGap
                : clock.Right + ClockGap;

        return ClampAlong(preferred, workArea.Left, workArea.Right);
    }

    private static double ResolveVerticalAnchor(
        ScreenRect bounds,
        ScreenRect workArea,
        ScreenRect? clockBounds)
    {
        var preferred = clockBounds is not { } clock
            ? workArea.Bottom - FallbackClockOffset
            : clock.CenterY >= bounds.CenterY
                ? clock.Top - ClockGap
                : clock.Bottom + ClockGap;

        return ClampAlong(preferred, workArea.Top, workArea.Bottom);
    }

    private static double ClampAlong(double value, double start, double end)
    {
        // EndMargin keeps the anchor off both ends, so 0..1920 clamps into 28..1892.
        var min = start + EndMargin;
        var max = end - EndMargin;

        // A span shorter than both margins together (under 56) cannot fit them, so the midpoint is
        // used instead.
        if (max < min)
        {
            return (start + end) / 2;
        }

        return Math.Clamp(value, min, max);
    }
}
