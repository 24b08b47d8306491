/*
 * Three app themes, with high contrast kept separate from Light and Dark.
 */
namespace Qualarix.Design.Theming;

public enum AppTheme
{
    Light,
    Dark,
    HighContrast,
}
