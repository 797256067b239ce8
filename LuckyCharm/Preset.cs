/*
 * Pairs a name with a Design, both compared by value.
 */
namespace LuckyCharm
{
    public record Preset(string Name, Design Design);
}
