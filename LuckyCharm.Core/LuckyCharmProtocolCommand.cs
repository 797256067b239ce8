/*
 * Enum of the commands the charm protocol recognises: show, hide, bless.
 */
namespace LuckyCharm.Core;

public enum LuckyCharmProtocolCommand
{
    Show,
    Hide,
    Bless
}
