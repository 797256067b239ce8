using System.Text.Json;
using System.Text.Json.Serialization;

namespace LuckyCharm
{
    /// <summary>
    /// Every parameter has a default, so new Design() yields a full pendant; with expressions
    /// change only the named fields.
    /// </summary>
    public record Design(
        string Charm = "nazar", string Cord = "#b39866",
        double Size = 148d, double Length = 248d,
        string Tag = "",
        string Emoji = "🍀", string Photo = null,
        string Shape = "round", double Zoom = 1d,
        double CropX = 0.5, double CropY = 0.5,
        string CordStyle = "silk"
    );
}
