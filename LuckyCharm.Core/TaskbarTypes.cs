/*
 * Enums naming the four screen edges for the taskbar and charm.
 */
namespace LuckyCharm.Core;

public enum TaskbarEdge
{
    Top,
    Bottom,
    Left,
    Right
}

public enum CharmAttachmentEdge
{
    Top,
    Bottom,
    Left,
    Right
}
