using Qualarix.UI.VisualTree;

namespace Qualarix.UI.LiveData;

//---------------------------------------------------------------------------

/// <summary>
/// Attaches to the first ScrollViewer found in an ItemsControl's visual tree and reports the approximate 
/// range of visible items to the control's ILiveList source whenever the viewer scrolls. 
/// Only the visible part of a very large collection then needs to be kept current.
/// </summary>
/// <remarks>
/// Initial version: 1.0.0
/// Since: 1.0.0
/// </remarks>
//---------------------------------------------------------------------------
public static class LiveListViewport
{
	/// <summary>
	/// Enables and disables this capability for a particular ItemsControl. While it's on, the first 
	/// ScrollViewer found in its visual tree is attached, then—deferring the wiring until the control has 
	/// been fully loaded—reports the rough range of entries on screen every time the viewer scrolls.
	/// </summary>
	public static readonly System.Windows.DependencyProperty IsEnabledProperty = System.Windows.DependencyProperty.RegisterAttached(
		"IsEnabled",
		typeof(bool),
		typeof(LiveListViewport),
		new System.Windows.PropertyMetadata(false, OnIsEnabledChanged));

	private static readonly System.Windows.DependencyProperty ScrollViewerProperty =
		System.Windows.DependencyProperty.RegisterAttached("ScrollViewer", typeof(System.Windows.Controls.ScrollViewer), typeof(LiveListViewport));

	private static readonly System.Windows.DependencyProperty OwnerProperty =
		System.Windows.DependencyProperty.RegisterAttached("Owner", typeof(System.Windows.Controls.ItemsControl), typeof(LiveListViewport));

	//---------------------------------------------------------------------------

	public static bool GetIsEnabled(System.Windows.Controls.ItemsControl element)
	{
		System.ArgumentNullException.ThrowIfNull(element, nameof(element));

		return (bool) element.GetValue(IsEnabledProperty);
	}

	//---------------------------------------------------------------------------

	public static void SetIsEnabled(System.Windows.Controls.ItemsControl element, bool value)
	{
		System.ArgumentNullException.ThrowIfNull(element, nameof(element));

		element.SetValue(IsEnabledProperty, value);
	}

	//---------------------------------------------------------------------------

	private static void OnIsEnabledChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
	{
		if (d is not System.Windows.Controls.ItemsControl control)
		{
			return;
		}

		if ((bool) e.NewValue)
		{
			control.Loaded += OnLoaded;
			control.Unloaded += OnUnloaded;

			// Loaded will not fire again for a control that is already loaded, so wiring happens
			// here instead.
			if (control.IsLoaded)
			{
				Attach(control);
			}
		}
		else
		{
			control.Loaded -= OnLoaded;
			control.Unloaded -= OnUnloaded;

			Detach(control);
		}
	}

	//---------------------------------------------------------------------------

	private static void OnLoaded(object sender, System.Windows.RoutedEventArgs e) => Attach((System.Windows.Controls.ItemsControl) sender);

	//---------------------------------------------------------------------------

	private static void OnUnloaded(object sender, System.Windows.RoutedEventArgs e) => Detach((System.Windows.Controls.ItemsControl) sender);

	//---------------------------------------------------------------------------

	private static void Attach(System.Windows.Controls.ItemsControl control)
	{
		// A stored viewer means wiring is already in place. Returning keeps a second Loaded from
		// adding a duplicate ScrollChanged handler.
		if (control.GetValue(ScrollViewerProperty) is System.Windows.Controls.ScrollViewer)
		{
			return;
		}

		// Until the template is applied the visual tree may hold no ScrollViewer, so the search
		// below would find nothing.
		control.ApplyTemplate();

		var viewer = control.FindDescendant<System.Windows.Controls.ScrollViewer>();

		if (viewer is null)
		{
			return;
		}

		control.SetValue(ScrollViewerProperty, viewer);
		// The back reference lets the shared static scroll handler find which control a viewer
		// belongs to without any captured state.
		viewer.SetValue(OwnerProperty, control);

		viewer.ScrollChanged += OnScrollChanged;

		// Reports once straight away, so the source learns the first range before any scrolling
		// happens.
		Report(control, viewer);
	}

	//---------------------------------------------------------------------------

	private static void Detach(System.Windows.Controls.ItemsControl control)
	{
		if (control.GetValue(ScrollViewerProperty) is not System.Windows.Controls.ScrollViewer viewer)
		{
			return;
		}

		viewer.ScrollChanged -= OnScrollChanged;

		// Clearing both links lets a later Attach find and wire the viewer again.
		viewer.ClearValue(OwnerProperty);
		control.ClearValue(ScrollViewerProperty);
	}

	//---------------------------------------------------------------------------

	private static void OnScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
	{
		var viewer = (System.Windows.Controls.ScrollViewer) sender;

		// Only the viewer's own scrolling matters—a scroll reported from a nested element bubbles up with 
		// that element as its origin.

		if (!ReferenceEquals(e.OriginalSource, viewer))
		{
			return;
		}

		if (viewer.GetValue(OwnerProperty) is System.Windows.Controls.ItemsControl control)
		{
			Report(control, viewer);
		}
	}

	//---------------------------------------------------------------------------

	private static void Report(System.Windows.Controls.ItemsControl control, System.Windows.Controls.ScrollViewer viewer)
	{
		// Only a source that implements ILiveList gets reports. Any other source is left alone.
		if (control.ItemsSource is not ILiveList list)
		{
			return;
		}

		var count = control.Items.Count;

		// Guards the division by ExtentHeight. An empty list or a viewer that has not been
		// measured yet reports nothing.
		if (count is 0 || viewer.ExtentHeight <= 0)
		{
			return;
		}

		// An *approximation* of the covered range from the viewport—comparing offset with visible height.

		var first  = (int) System.Math.Floor(viewer.VerticalOffset / viewer.ExtentHeight * count);
		// Ceiling makes a partly visible bottom row count as visible. Worked case: offset 250,
		// viewport 300, extent 1000, count 200 gives first 50 and last 110, so 60 rows are
		// reported.
		var last   = (int) System.Math.Ceiling((viewer.VerticalOffset + viewer.ViewportHeight) / viewer.ExtentHeight * count);

		// An offset at or past the extent would index beyond the list. Clamping keeps first
		// between 0 and count − 1, which is valid because count is above zero here.
		first = System.Math.Clamp(first, 0, count - 1);
		// The range always holds at least one row and never runs past the end, even when the ratio
		// gives last ≤ first or overshoots count.
		last  = System.Math.Clamp(last, first + 1, count);

		list.ReportViewport(first, last - first);
	}
}

//---------------------------------------------------------------------------
