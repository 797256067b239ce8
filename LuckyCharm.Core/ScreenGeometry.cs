/*
 * Value types for screen rectangles in double coordinates and for an anchor point tied to a
 * taskbar edge.
 */
namespace LuckyCharm.Core;

public readonly record struct ScreenRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
    public double CenterX => Left + (Width / 2.0);
    public double CenterY => Top + (Height / 2.0);
}

public readonly record struct TaskbarAttachment(TaskbarEdge Edge, double AnchorX, double AnchorY);
