/*
 * Describes one charm's settings as an immutable record that compares by value.
 */
namespace LuckyCharm
{
    /// <summary>
    /// Every parameter has a default, and Photo defaults to null.
    /// </summary>
    public record Design(
        string Charm = "nazar", string Cord = "#b39866",
        double Size = 148, double Length = 248,
        string Tag = "",
        string Emoji = "🍀", string Photo = null,
        string Shape = "round", double Zoom = 1,
        double CropX = 0.5, double CropY = 0.5,
        string CordStyle = "silk"
    );
}
