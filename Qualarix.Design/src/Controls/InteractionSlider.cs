/*
 * Extends the standard slider so that one press-and-drag is reported as a single interaction,
 * whether it starts on the thumb or on the track. A press on the track first jumps the value to
 * the pointer, because move-to-point is on by default, and then hands the press to the thumb so
 * the drag continues without a second click. Drag start raises IsUserInteracting and runs
 * InteractionStartedCommand. Drag end, disabling or unloading clears it and runs
 * InteractionCompletedCommand. While dragging, an optional converter rewrites the automatic
 * tooltip text.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace Qualarix.Design.Controls;

public class InteractionSlider : Slider
{
    public static readonly DependencyProperty AutoToolTipValueConverterProperty =
        DependencyProperty.Register(
            nameof(AutoToolTipValueConverter),
            typeof(IValueConverter),
            typeof(InteractionSlider));

    public static readonly DependencyProperty InteractionStartedCommandProperty =
        DependencyProperty.Register(
            nameof(InteractionStartedCommand),
            typeof(ICommand),
            typeof(InteractionSlider));

    public static readonly DependencyProperty InteractionCompletedCommandProperty =
        DependencyProperty.Register(
            nameof(InteractionCompletedCommand),
            typeof(ICommand),
            typeof(InteractionSlider));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(
            nameof(CommandParameter),
            typeof(object),
            typeof(InteractionSlider));

    private static readonly DependencyPropertyKey IsUserInteractingPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsUserInteracting),
            typeof(bool),
            typeof(InteractionSlider),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsUserInteractingProperty =
        IsUserInteractingPropertyKey.DependencyProperty;

    private Track? _track;

    static InteractionSlider()
    {
        // Move-to-point defaults to true for this type, so the base press handler moves the value
        // to the pointer. Track-press forwarding in OnPreviewMouseLeftButtonDown depends on that
        // jump.
        IsMoveToPointEnabledProperty.OverrideMetadata(
            typeof(InteractionSlider),
            new FrameworkPropertyMetadata(true));
    }

    public InteractionSlider()
    {
        IsEnabledChanged += OnIsEnabledChanged;
        // Ending the interaction on unload means a completion command still runs if the control
        // leaves the tree in the middle of a drag.
        Unloaded += OnUnloaded;
    }

    public IValueConverter? AutoToolTipValueConverter
    {
        get => (IValueConverter?)GetValue(AutoToolTipValueConverterProperty);
        set => SetValue(AutoToolTipValueConverterProperty, value);
    }

    public ICommand? InteractionStartedCommand
    {
        get => (ICommand?)GetValue(InteractionStartedCommandProperty);
        set => SetValue(InteractionStartedCommandProperty, value);
    }

    public ICommand? InteractionCompletedCommand
    {
        get => (ICommand?)GetValue(InteractionCompletedCommandProperty);
        set => SetValue(InteractionCompletedCommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// The setter writes through the read-only key, so bindings can observe this flag but cannot
    /// set it. StartInteraction and EndInteraction are the only places that change it.
    /// </summary>
    public bool IsUserInteracting
    {
        get => (bool)GetValue(IsUserInteractingProperty);
        private set => SetValue(IsUserInteractingPropertyKey, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _track = GetTemplateChild("PART_Track") as Track;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        var thumb = _track?.Thumb;
        // This is read before the base handler runs, because the base handler moves the thumb
        // under the pointer and would make this test true afterwards. A missing thumb counts as
        // "over" so that forwarding is skipped.
        var isAlreadyOverThumb = thumb?.IsMouseOver ?? true;
        base.OnPreviewMouseLeftButtonDown(e);

        // Forwarding happens only when the base handler consumed a press that landed off the
        // thumb. A press already on the thumb starts its own drag, and a press the base left
        // unhandled needs nothing extra.
        if (!e.Handled || isAlreadyOverThumb || thumb == null || !IsEnabled ||
            e.ChangedButton != MouseButton.Left) {
            return;
        }

        HandTrackPressToThumb(this, thumb, e);
    }

    internal static void HandTrackPressToThumb(
        Slider slider,
        Thumb thumb,
        MouseButtonEventArgs e)
    {
        // Layout is updated first so the thumb sits at its new position before it receives the
        // synthetic press, which it then treats as the start of a drag.
        slider.UpdateLayout();
        thumb.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonDownEvent,
            Source = thumb
        });
    }

    protected override void OnThumbDragStarted(DragStartedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        base.OnThumbDragStarted(e);
        // This runs after the base handler so the converted text replaces the tooltip content the
        // base slider has just written. The thumb is taken from OriginalSource, or from Source if
        // that is not a Thumb.
        ApplyAutoToolTipValueConverter(e.OriginalSource as Thumb ?? e.Source as Thumb);
        // Focus is taken at drag start so keyboard input follows the slider the user has just
        // grabbed.
        Focus();
        StartInteraction();
    }

    protected override void OnThumbDragDelta(DragDeltaEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        base.OnThumbDragDelta(e);
        ApplyAutoToolTipValueConverter(e.OriginalSource as Thumb ?? e.Source as Thumb);
    }

    protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
    {
        // The finally block makes sure the interaction ends and the completion command runs even
        // if the base drag-completed handler throws.
        try {
            base.OnThumbDragCompleted(e);
        }
        finally {
            EndInteraction();
        }
    }

    private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Disabling the slider mid-drag counts as the end of the interaction. Re-enabling it does
        // not start a new one.
        if (!IsEnabled) {
            EndInteraction();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        EndInteraction();
    }

    private void ApplyAutoToolTipValueConverter(Thumb? thumb)
    {
        // Nothing is rewritten when there is no auto tooltip, no converter, or the thumb's tooltip
        // is not a ToolTip instance.
        if (AutoToolTipPlacement == AutoToolTipPlacement.None ||
            AutoToolTipValueConverter is not { } converter ||
            thumb?.ToolTip is not ToolTip toolTip) {
            return;
        }

        var convertedValue = converter.Convert(Value, typeof(object), null, CultureInfo.CurrentCulture);
        // A converter can return Binding.DoNothing or UnsetValue to keep the tooltip text the base
        // slider produced.
        if (ReferenceEquals(convertedValue, Binding.DoNothing) ||
            ReferenceEquals(convertedValue, DependencyProperty.UnsetValue)) {
            return;
        }

        toolTip.Content = convertedValue;
    }

    private void StartInteraction()
    {
        // The guard pairs every started command with at most one completed command. Repeated
        // drag-start notifications are ignored until EndInteraction runs.
        if (IsUserInteracting) {
            return;
        }

        IsUserInteracting = true;
        ExecuteCommand(InteractionStartedCommand);
    }

    private void EndInteraction()
    {
        if (!IsUserInteracting) {
            return;
        }

        IsUserInteracting = false;
        ExecuteCommand(InteractionCompletedCommand);
    }

    private void ExecuteCommand(ICommand? command)
    {
        if (command is null) {
            return;
        }

        // When no CommandParameter is set, the current Value is passed. For example, with no
        // parameter and Value 42.5, both CanExecute and Execute receive 42.5.
        var parameter = CommandParameter ?? Value;
        // A RoutedCommand is executed with this slider as its target, so command bindings are
        // looked up starting from the slider.
        if (command is RoutedCommand routedCommand) {
            if (routedCommand.CanExecute(parameter, this)) {
                routedCommand.Execute(parameter, this);
            }

            return;
        }

        if (command.CanExecute(parameter)) {
            command.Execute(parameter);
        }
    }
}
