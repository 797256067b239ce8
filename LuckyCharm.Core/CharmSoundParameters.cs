/*
 * Enums for charm sound choices: sound family and devotional timbre.
 */
namespace LuckyCharm.Core;

public enum CharmSoundFamily
{
    Struck,
    Rustle,
    Knock
}

public enum DevotionalTimbre
{
    Bell,
    Chime,
    Damaru,
    Drum,
    Flute,
    Reed,
    Veena,
    Conch
}
