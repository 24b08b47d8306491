/*
 * A theme choice where System is zero, so an unset value means System.
 */
namespace Qualarix.Design.Theming;

public enum ThemePreference
{
    System,
    Light,
    Dark,
}
