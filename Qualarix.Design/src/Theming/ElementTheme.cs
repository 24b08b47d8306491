/*
 * A per-element theme choice where Default is zero, so an unset value is Default.
 */
namespace Qualarix.Design.Theming;

public enum ElementTheme
{
    Default,
    Light,
    Dark,
}
