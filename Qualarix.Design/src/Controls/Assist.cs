/*
 * Attached properties that control templates read (symbol, size, placeholder, corner radius,
 * count, header padding), plus four behaviours switched on by property values. The behaviours clip
 * a Border's child to the border's rounded inner edge, track whether a PasswordBox holds any
 * characters, open a button's context menu on click, and pass slider track presses to the thumb.
 * Clipping keeps shared state: a weak table holds one layout handler per border, and the child
 * caches its last clip box so unchanged layouts don't rebuild geometry. The password tracking is
 * wired once for every PasswordBox by the static constructor, not per element.
 */
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows.Controls.Primitives;

namespace Qualarix.Design.Controls;

public static class Assist
{

    /// <summary>
    /// Inherited, so a symbol set on a container reaches descendants that don't set their own; the
    /// default null means no symbol.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty =
    DependencyProperty.RegisterAttached("Symbol", typeof(Symbol?), typeof(Assist),
    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static Symbol? GetSymbol(DependencyObject element) => (Symbol?)element.GetValue(SymbolProperty);
    public static void SetSymbol(DependencyObject element, Symbol? value) => element.SetValue(SymbolProperty, value);



    /// <summary>
    /// Inherited like Symbol, defaulting to 16.
    /// </summary>
    public static readonly DependencyProperty SymbolSizeProperty =
    DependencyProperty.RegisterAttached("SymbolSize", typeof(double), typeof(Assist),
    new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.Inherits));

    public static double GetSymbolSize(DependencyObject element) => (double)element.GetValue(SymbolSizeProperty);
    public static void SetSymbolSize(DependencyObject element, double value) => element.SetValue(SymbolSizeProperty, value);



    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Assist),
        new PropertyMetadata(null));

    public static string? GetPlaceholder(DependencyObject element) => (string?)element.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject element, string? value) => element.SetValue(PlaceholderProperty, value);



    /// <summary>
    /// Not inherited; elements without a value get a uniform radius of 6.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(Assist),
        new PropertyMetadata(new CornerRadius(6)));

    public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);



    /// <summary>
    /// Inherited and nullable, so null is distinct from a count of zero.
    /// </summary>
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.RegisterAttached("Count", typeof(int?), typeof(Assist),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static int? GetCount(DependencyObject element) => (int?)element.GetValue(CountProperty);
    public static void SetCount(DependencyObject element, int? value) => element.SetValue(CountProperty, value);



    /// <summary>
    /// Only Border instances react to this property; on other elements it is stored but does
    /// nothing.
    /// </summary>
    public static readonly DependencyProperty ClipContentProperty =
        DependencyProperty.RegisterAttached("ClipContent", typeof(bool), typeof(Assist),
        new PropertyMetadata(false, OnClipContentChanged));

    public static bool GetClipContent(DependencyObject element) => (bool)element.GetValue(ClipContentProperty);
    public static void SetClipContent(DependencyObject element, bool value) => element.SetValue(ClipContentProperty, value);

    /// <summary>
    /// The clip box last applied to a bordered element's content by the <see cref="ClipContentProperty"/> handler.
    /// </summary>
    private static readonly DependencyProperty ContentClipProperty =
        DependencyProperty.RegisterAttached("ContentClip", typeof(object), typeof(Assist));

    /// <summary>
    /// The actively held layout handler for each clipping element, so that it can be removed when the property is set again.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, EventHandler> ClipUpdaters = [];

    /// <summary>
    /// Detaching before attaching keeps at most one updater on the border however often the value
    /// changes.
    /// </summary>
    private static void OnClipContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border) return;

        // Removal only matches because GetClipUpdater returns the same delegate instance for a
        // given border each time; a fresh lambda would leave the old handler attached.
        border.LayoutUpdated -= GetClipUpdater(border);

        if ((bool)e.NewValue)
        {
            border.LayoutUpdated += GetClipUpdater(border);
            // Applied at once instead of waiting for the next layout pass.
            UpdateContentClip(border);
        }
        else
        {
            // The cached box goes with the clip, so turning clipping on again rebuilds it.
            border.Child?.ClearValue(UIElement.ClipProperty);
            border.Child?.ClearValue(ContentClipProperty);
        }
    }

    /// <summary>
    /// The table keys weakly on the border, so it does not keep the border alive; the static outer
    /// lambda captures nothing but its target argument.
    /// </summary>
    private static EventHandler GetClipUpdater(Border border) => ClipUpdaters.GetValue(border, static target => (_, _) => UpdateContentClip(target));

    private static void UpdateContentClip(Border border)
    {
        // Skipped until the border has a child and a non-zero size; the LayoutUpdated handler
        // retries on later passes.
        if (border.Child is not { } content || border.ActualWidth <= 0 || border.ActualHeight <= 0) return;

        var borderWidth = border.BorderThickness;
        var corners = border.CornerRadius;

        // The clip is in the child's coordinates, so the child's offset inside the border is
        // subtracted: with thickness 1 and the child offset by (1,1), the box starts at (0,0).
        var offset = VisualTreeHelper.GetOffset(content);
        var bounds = new Rect(borderWidth.Left - offset.X,
                              borderWidth.Top - offset.Y,
                              Math.Max(0, border.ActualWidth - borderWidth.Left - borderWidth.Right),
                              Math.Max(0, border.ActualHeight - borderWidth.Top - borderWidth.Bottom));

        // No radius may exceed half the shorter side of the inner box; a zero-sized box forces
        // every radius to 0.
        var limit = Math.Min(bounds.Width, bounds.Height) / 2;

        // Example: outer radius 6 with side thicknesses 1 and 2 gives 6 − 2 = 4, then clamped to
        // the range 0 to limit.
        double Inner(double outer, double side, double edge) => Math.Clamp(outer - Math.Max(side, edge), 0, limit);

        var clip = new ContentClip(
            bounds,
            Inner(corners.TopLeft, borderWidth.Left, borderWidth.Top),
            Inner(corners.TopRight, borderWidth.Right, borderWidth.Top),
            Inner(corners.BottomRight, borderWidth.Right, borderWidth.Bottom),
            Inner(corners.BottomLeft, borderWidth.Left, borderWidth.Bottom));

        // LayoutUpdated fires often, so record equality over the box and all four radii avoids
        // replacing an identical clip.
        if (content.GetValue(ContentClipProperty) is ContentClip existing && existing == clip) return;

        content.SetValue(ContentClipProperty, clip);
        content.Clip = clip.CreateGeometry();
    }

    /// <summary>
    /// The box that a clip is drawn into: the border box inset by its thickness, and corner radii reduced by the thicker
    /// of the two sides that meet at each corner.
    /// </summary>
    private readonly record struct ContentClip(Rect Bounds, double TopLeft, double TopRight, double BottomRight, double BottomLeft)
    {
        /// <summary>
        /// Equal radii use a RectangleGeometry; otherwise a closed path is traced clockwise from
        /// the end of the top-left arc.
        /// </summary>
        public Geometry CreateGeometry()
        {
            Geometry geometry;

            if (TopLeft == TopRight && TopLeft == BottomRight && TopLeft == BottomLeft) geometry = new RectangleGeometry(Bounds, TopLeft, TopLeft);
            else
            {
                double left = Bounds.Left, top = Bounds.Top, right = Bounds.Right, bottom = Bounds.Bottom;
                var streamGeometry = new StreamGeometry();

                using (var context = streamGeometry.Open())
                {
                    // The figure starts just right of the top-left corner and ends there after the
                    // last arc, so closing it adds no extra segment.
                    context.BeginFigure(new Point(left + TopLeft, top), isFilled: true, isClosed: true);
                    Corner(context, new Point(right - TopRight, top), new Point(right, top + TopRight), TopRight);
                    Corner(context, new Point(right, bottom - BottomRight), new Point(right - BottomRight, bottom), BottomRight);
                    Corner(context, new Point(left + BottomLeft, bottom), new Point(left, bottom - BottomLeft), BottomLeft);
                    Corner(context, new Point(left, top + TopLeft), new Point(left + TopLeft, top), TopLeft);
                }

                geometry = streamGeometry;
            }

            // Freezing makes the geometry read-only before it is assigned as the clip.
            geometry.Freeze();

            return geometry;

            // Each corner is a straight edge up to where the arc begins, then the arc; a zero
            // radius leaves a square corner.
            static void Corner(StreamGeometryContext context, Point edgeEnd, Point arcEnd, double radius)
            {
                context.LineTo(edgeEnd, isStroked: false, isSmoothJoin: false);

                // Segments are unstroked because the geometry only clips and is never drawn.
                if (radius > 0) context.ArcTo(arcEnd, new Size(radius, radius), 0, isLargeArc: false, SweepDirection.Clockwise, isStroked: false, isSmoothJoin: false);
            }
        }
    }

    /// <summary>
    /// Inherited; defaults to zero on every side.
    /// </summary>
    public static readonly DependencyProperty HeaderPaddingProperty =
        DependencyProperty.RegisterAttached("HeaderPadding", typeof(Thickness), typeof(Assist),
        new FrameworkPropertyMetadata(new Thickness(), FrameworkPropertyMetadataOptions.Inherits));

    public static Thickness GetHeaderPadding(DependencyObject element) => (Thickness)element.GetValue(HeaderPaddingProperty);
    public static void SetHeaderPadding(DependencyObject element, Thickness value) => element.SetValue(HeaderPaddingProperty, value);



    /// <summary>
    /// The key stays private, so only this class can set HasPassword; outside code can only read
    /// it.
    /// </summary>
    private static readonly DependencyPropertyKey HasPasswordPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly("HasPassword", typeof(bool), typeof(Assist),
        new PropertyMetadata(false));

    public static readonly DependencyProperty HasPasswordProperty = HasPasswordPropertyKey.DependencyProperty;

    public static bool GetHasPassword(DependencyObject element) => (bool)element.GetValue(HasPasswordProperty);

    /// <summary>
    /// Registered with handledEventsToo true, so the flag still updates when another handler has
    /// marked PasswordChanged handled.
    /// </summary>
    static Assist() =>
        EventManager.RegisterClassHandler(typeof(PasswordBox), PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnPasswordChanged), true);

    /// <summary>
    /// Reads the length from SecurePassword and disposes that object once the length is known.
    /// </summary>
    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox passwordBox)
        {
            using SecureString password = passwordBox.SecurePassword;

            passwordBox.SetValue(HasPasswordPropertyKey, password.Length > 0);
        }
    }



    public static readonly DependencyProperty OpenMenuOnClickProperty =
        DependencyProperty.RegisterAttached("OpenMenuOnClick", typeof(bool), typeof(Assist),
        new PropertyMetadata(false, OnOpenMenuOnClickChanged));

    public static bool GetOpenMenuOnClick(DependencyObject element) => (bool)element.GetValue(OpenMenuOnClickProperty);
    public static void SetOpenMenuOnClick(DependencyObject element, bool value) => element.SetValue(OpenMenuOnClickProperty, value);

    /// <summary>
    /// OpenMenu is a static method, so the removed delegate equals the added one and repeated
    /// changes never stack handlers.
    /// </summary>
    private static void OnOpenMenuOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ButtonBase button) return;

        button.Click -= OpenMenu;

        if ((bool)e.NewValue) button.Click += OpenMenu;
    }

    /// <summary>
    /// Buttons without a ContextMenu are ignored.
    /// </summary>
    private static void OpenMenu(object sender, RoutedEventArgs e)
    {
        if (sender is ButtonBase { ContextMenu: { } contextMenu } button)
        {
            contextMenu.PlacementTarget = button;

            // Bottom is applied only when Placement still has its default value, so placement set
            // locally or by a style is kept.
            if (DependencyPropertyHelper.GetValueSource(contextMenu, ContextMenu.PlacementProperty).BaseValueSource == BaseValueSource.Default) contextMenu.Placement = PlacementMode.Bottom;

            contextMenu.IsOpen = true;
        }
    }



    public static readonly DependencyProperty DragFromTrackProperty =
        DependencyProperty.RegisterAttached("DragFromTrack", typeof(bool), typeof(Assist),
        new PropertyMetadata(false, OnDragFromTrackChanged));

    public static bool GetDragFromTrack(DependencyObject element) => (bool)element.GetValue(DragFromTrackProperty);
    public static void SetDragFromTrack(DependencyObject element, bool value) => element.SetValue(DragFromTrackProperty, value);

    private static void OnDragFromTrackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Applies only to Slider instances that are not InteractionSlider; any other element is
        // ignored.
        if (d is not Slider slider || slider is InteractionSlider) return;

        // handledEventsToo is true because the handler acts only on presses that have already been
        // marked handled.
        slider.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnSliderPreviewMouseLeftButtonDown));

        if ((bool)e.NewValue) slider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnSliderPreviewMouseLeftButtonDown), true);
    }

    private static void OnSliderPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Acts only on enabled move-to-point sliders, after a handled left press, when the
        // template has a PART_Track with a thumb and the press did not land on that thumb.
        if (sender is Slider { IsEnabled: true, IsMoveToPointEnabled: true } slider
            && e.Handled && e.ChangedButton == MouseButton.Left
            && (slider.Template?.FindName("PART_Track", slider) as Track)?.Thumb is { } thumb
            && (e.OriginalSource is not Visual visual || !visual.IsDescendantOf(thumb)))
        {
            InteractionSlider.HandTrackPressToThumb(slider, thumb, e);
        }
    }
}
