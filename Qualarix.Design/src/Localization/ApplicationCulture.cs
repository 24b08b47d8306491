using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Qualarix.Design.Localization;

/// <summary>
/// Makes the user's Windows culture the one the whole app formats and looks up resources in.
/// </summary>
public static class ApplicationCulture
{
    private static bool _applied;

    /// <summary>
    /// Call once before the first window is created. Threads started later take the same cultures,
    /// and WPF bindings, which otherwise format as en-US, use the culture's language.
    /// </summary>
    public static void Apply()
    {
        // Metadata can be overridden only once per type.
        if (_applied) return;
        _applied = true;

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture;

        var language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(language));
        // FrameworkContentElement registers metadata of its own for Language, so the override goes
        // to TextElement, the base of the content elements that show text.
        FrameworkContentElement.LanguageProperty.OverrideMetadata(
            typeof(TextElement), new FrameworkPropertyMetadata(language));
    }
}
