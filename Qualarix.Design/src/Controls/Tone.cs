/*
 * Five tones with implicit values, so Neutral is zero and is the default.
 */
namespace Qualarix.Design.Controls;

public enum Tone
{
    Neutral,
    Accent,
    Success,
    Warning,
    Danger
}
