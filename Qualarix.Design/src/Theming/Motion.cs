using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;

namespace Qualarix.Design.Theming;

/// <summary>
/// Global motion policy. Centralizes the "Animations on/off" toggle so
/// every component animates consistently rather than scattering direct
/// <see cref="IAnimatable.BeginAnimation(DependencyProperty, AnimationTimeline)"/>
/// calls that ignore user preference.
/// </summary>
public sealed class Motion : INotifyPropertyChanged
{
    /// <summary>
    /// Application-wide instance. Bound from XAML styles and animated helpers;
    /// components should read <see cref="IsEnabled"/> at animation time, not
    /// cache it, since the property flips at runtime when the user toggles
    /// the setting.
    /// </summary>
    public static Motion Current { get; } = new();

    private bool? _override;

    private Motion()
    {
        SystemParameters.StaticPropertyChanged += OnSystemParameterChanged;
    }

    /// <summary>
    /// Raised whenever <see cref="IsEnabled"/> may have changed — either via
    /// <see cref="Override"/> or via the OS <c>ClientAreaAnimation</c> setting.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// <see langword="true"/> if animations should run. The OS
    /// <c>ClientAreaAnimation</c> setting is the baseline; <see cref="Override"/>
    /// short-circuits it when the user has made an explicit choice.
    /// </summary>
    public bool IsEnabled => _override ?? SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// User-chosen override of the OS setting. <see langword="null"/> =
    /// "follow the OS" (the default). <see langword="true"/> or
    /// <see langword="false"/> = explicit per-user preference.
    /// </summary>
    public bool? Override
    {
        get => _override;
        set
        {
            if (_override == value)
            {
                return;
            }
            // Compare before and after so listeners only hear about real changes. For example,
            // with the OS setting on, moving Override from null to true leaves IsEnabled true and
            // raises nothing.
            var wasEnabled = IsEnabled;
            _override = value;
            if (wasEnabled != IsEnabled)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }
    }

    /// <summary>
    /// Standard eased double animation. Default 160ms is our convention for
    /// hover/state transitions (fast enough to feel responsive, long enough
    /// to read as motion rather than a flicker).
    /// </summary>
    public static DoubleAnimationUsingKeyFrames CreateAnimation(double from, double to, double milliseconds = 160.0)
    {
        var animation = new DoubleAnimationUsingKeyFrames();
        // The zero-time discrete frame makes the animation always start from the given value
        // rather than the property's current value.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // These control points give a quick start that settles slowly into the final value.
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(
            to,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds)),
            new KeySpline(0.2, 0, 0, 1)));
        // Frozen, the animation cannot be modified and can be shared across threads.
        animation.Freeze();
        return animation;
    }

    /// <summary>
    /// Animates <paramref name="property"/> on <paramref name="target"/> if
    /// motion is enabled, otherwise snaps it to <paramref name="to"/>. Use
    /// this instead of calling <see cref="IAnimatable.BeginAnimation(DependencyProperty, AnimationTimeline)"/>
    /// directly so the global motion policy applies — it's the whole point
    /// of having a policy layer in the first place.
    /// </summary>
    public static void Animate(IAnimatable target, DependencyProperty property, double from, double to)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(property);
        // Read at call time so a runtime toggle applies to the next animation.
        if (Current.IsEnabled)
        {
            target.BeginAnimation(property, CreateAnimation(from, to));
            return;
        }
        // Removing the existing animation first matters because an active or held animation
        // outranks a local value, so the SetValue below would otherwise have no visible effect.
        target.BeginAnimation(property, null);
        ((DependencyObject)target).SetValue(property, to);
    }

    private void OnSystemParameterChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While an override is set, IsEnabled ignores the OS setting, so OS changes cannot alter
        // it.
        if (_override is not null)
        {
            return;
        }
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }
}
