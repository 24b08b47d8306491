namespace Qualarix.Design.Controls;

/// <summary>
/// A text box styled for searching, with a search glyph and the Assist.Placeholder text while it
/// is empty.
/// </summary>
public class SearchBox : TextBox
{
    static SearchBox() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchBox), new FrameworkPropertyMetadata(typeof(SearchBox)));
}
