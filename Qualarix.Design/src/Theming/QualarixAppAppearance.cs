namespace Qualarix.Design.Theming;

/// <summary>
/// The appearance each Qualarix app starts with.
/// </summary>
public static class QualarixAppAppearance
{
    /// <summary>
    /// Every app, and no app, follows the Windows light or dark setting; none ships a fixed
    /// appearance.
    /// </summary>
    public static ThemePreference Get(QualarixApp? app) => ThemePreference.System;
}
