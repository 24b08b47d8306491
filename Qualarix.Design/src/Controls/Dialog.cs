/*
 * Shows a titled modal dialog as an overlay inside an AppWindow's DialogHost and returns the
 * user's choice as a DialogChoice. ShowAsync takes the window's semaphore from a weak per-window
 * table, so dialogs on one window appear one after another while other windows are unaffected.
 * ShowCoreAsync then adds the dialog to the host and awaits a TaskCompletionSource. Hide completes
 * that source after the cancellable Closing event, whether it is reached from the buttons, Escape,
 * Enter or code; the cancellation token and an exception from PrimaryAction can also complete it.
 * The _deciding flag, set around PrimaryAction and Closing, lets a dialog opened from inside them
 * skip the queue, and ShowModal wraps ShowAsync in a nested dispatcher frame for synchronous
 * callers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Qualarix.Design.Theming;
using Qualarix.Design.Windowing;

namespace Qualarix.Design.Controls;

/// <summary>
/// 带标题的模态对话框, 以窗口内覆盖层形式显示在 AppWindow 的 DialogHost 上。
/// 只能从 AppWindow 弹出, DialogHost 拿不到就是窗口没加载好.
/// 同一窗口上的对话框按入队顺序依次显示, 窗口之间互不阻塞.
/// </summary>
[TemplatePart(Name = PrimaryButtonPartName, Type = typeof(Button))]
[TemplatePart(Name = SecondaryButtonPartName, Type = typeof(Button))]
[TemplatePart(Name = CloseButtonPartName, Type = typeof(Button))]
public class Dialog : ContentControl
{
    /// <summary>
    /// Typed as object so any content can serve as the heading; only a string value also becomes
    /// the automation name.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(object), typeof(Dialog));

    public static readonly DependencyProperty PrimaryButtonTextProperty =
        DependencyProperty.Register(nameof(PrimaryButtonText), typeof(string), typeof(Dialog), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SecondaryButtonTextProperty =
        DependencyProperty.Register(nameof(SecondaryButtonText), typeof(string), typeof(Dialog), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty CloseButtonTextProperty =
        DependencyProperty.Register(nameof(CloseButtonText), typeof(string), typeof(Dialog), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Chooses the button that Enter clicks and that takes focus when the dialog loads; defaults to
    /// Primary.
    /// </summary>
    public static readonly DependencyProperty DefaultButtonProperty =
        DependencyProperty.Register(nameof(DefaultButton), typeof(DialogButton), typeof(Dialog), new PropertyMetadata(DialogButton.Primary));

    public static readonly DependencyProperty IsPrimaryButtonEnabledProperty =
        DependencyProperty.Register(nameof(IsPrimaryButtonEnabled), typeof(bool), typeof(Dialog), new PropertyMetadata(true));

    public static readonly DependencyProperty IsSecondaryButtonEnabledProperty =
        DependencyProperty.Register(nameof(IsSecondaryButtonEnabled), typeof(bool), typeof(Dialog), new PropertyMetadata(true));

    public static readonly DependencyProperty IsPrimaryButtonDestructiveProperty =
        DependencyProperty.Register(nameof(IsPrimaryButtonDestructive), typeof(bool), typeof(Dialog), new PropertyMetadata(false));

    /// <summary>
    /// Template part names; OnApplyTemplate looks them up with a cast, so a missing or differently
    /// typed part stays null and its click, Enter and focus handling is skipped.
    /// </summary>
    private const string PrimaryButtonPartName = "PART_PrimaryButton";
    private const string SecondaryButtonPartName = "PART_SecondaryButton";
    private const string CloseButtonPartName = "PART_CloseButton";

    // Surface 是剪裁圆角的根, 进场的淡入动画作用在它上面。
    private const string SurfacePartName = "Surface";
    /// <summary>
    /// Name of the ScaleTransform part; on Loaded its X and Y run from AppearScale to 1, so the
    /// dialog starts at 96 % of its size.
    /// </summary>
    private const string ScalePartName = "Scale";
    private const double AppearScale = 0.96;


    /// <summary>
    /// One semaphore per window; the weak table keeps it only while the window is alive and does
    /// not itself keep the window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, SemaphoreSlim> Queues = new();

    private Button? _primaryButton;
    private Button? _secondaryButton;
    private Button? _closeButton;
    /// <summary>
    /// Set by ShowCoreAsync for one show and cleared in its finally, so Hide and the cancellation
    /// callback do nothing once the dialog is gone.
    /// </summary>
    private TaskCompletionSource<DialogChoice>? _completion;
    /// <summary>
    /// True while the primary action or a Closing handler runs; a dialog shown from either goes
    /// on top of this one instead of waiting for it in the window's queue.
    /// </summary>
    private bool _deciding;
    private UIElement? _surface;
    private ScaleTransform? _scale;

    /// <summary>
    /// Tab and arrow keys wrap around inside the dialog instead of leaving it for the covered
    /// window, and the dialog itself takes no focus, so focus lands on its buttons or content.
    /// </summary>
    static Dialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Dialog), new FrameworkPropertyMetadata(typeof(Dialog)));
        KeyboardNavigation.TabNavigationProperty.OverrideMetadata(typeof(Dialog), new FrameworkPropertyMetadata(KeyboardNavigationMode.Cycle));
        KeyboardNavigation.DirectionalNavigationProperty.OverrideMetadata(typeof(Dialog), new FrameworkPropertyMetadata(KeyboardNavigationMode.Cycle));
        UIElement.FocusableProperty.OverrideMetadata(typeof(Dialog), new FrameworkPropertyMetadata(false));
    }

    public Dialog()
    {
        // Loaded fires each time the dialog enters the visual tree, so showing the same instance
        // again replays the entrance animation.
        Loaded += OnLoadedAppear;
    }

    /// <summary>关闭前的机会, 可以 Cancel() 阻止关闭(校验/二次确认)。</summary>
    public event EventHandler<DialogClosingEventArgs>? Closing;

    /// <summary>
    /// 主按钮被点击时执行的异步动作。
    /// 返回 true 时关闭对话框, false 留在页面上, 异常向 ShowAsync 外抛。
    /// 调用期间对话框被禁用, 动作完成后恢复。
    /// </summary>
    public Func<Task<bool>>? PrimaryAction { get; set; }

    /// <summary>显示确认对话框, 点了主按钮返回 true。</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string title, string message, string confirm, string cancel, bool destructive = false)
    {
        // DefaultButton is Close so Enter cancels rather than confirms; the message wraps at 480
        // units wide.
        var dialog = new Dialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
            PrimaryButtonText = confirm,
            CloseButtonText = cancel,
            DefaultButton = DialogButton.Close,
            IsPrimaryButtonDestructive = destructive,
        };

        // Only Primary gives true; the close button, Escape, cancellation and a window without a
        // host all give None and so false.
        return await dialog.ShowAsync(owner) == DialogChoice.Primary;
    }

    /// <summary>显示只有关闭按钮的消息对话框。</summary>
    public static async Task ShowMessageAsync(Window owner, string title, string message, string close)
    {
        var dialog = new Dialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 },
            CloseButtonText = close,
            DefaultButton = DialogButton.Close,
        };

        await dialog.ShowAsync(owner);
    }

    public static bool IsOpenOn(Window window) => GetOpenDialog(window) is not null;

    /// <summary>窗口上当前最上层的对话框, 没有则为 null。</summary>
    public static Dialog? GetOpenDialog(Window window)
    {
        // A window that is not an AppWindow, or whose DialogHost is null, has no dialogs.
        if (window is not AppWindow { DialogHost: { } dialogHost })
        {
            return null;
        }

        // ShowCoreAsync appends each shown dialog to the host's children, so the last Dialog child
        // is the most recently shown one, e.g. a nested confirm above its parent.
        return dialogHost.Children.OfType<Dialog>().LastOrDefault();
    }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string PrimaryButtonText
    {
        get => (string)GetValue(PrimaryButtonTextProperty);
        set => SetValue(PrimaryButtonTextProperty, value);
    }

    public string SecondaryButtonText
    {
        get => (string)GetValue(SecondaryButtonTextProperty);
        set => SetValue(SecondaryButtonTextProperty, value);
    }

    public string CloseButtonText
    {
        get => (string)GetValue(CloseButtonTextProperty);
        set => SetValue(CloseButtonTextProperty, value);
    }

    public DialogButton DefaultButton
    {
        get => (DialogButton)GetValue(DefaultButtonProperty);
        set => SetValue(DefaultButtonProperty, value);
    }

    public bool IsPrimaryButtonEnabled
    {
        get => (bool)GetValue(IsPrimaryButtonEnabledProperty);
        set => SetValue(IsPrimaryButtonEnabledProperty, value);
    }

    public bool IsSecondaryButtonEnabled
    {
        get => (bool)GetValue(IsSecondaryButtonEnabledProperty);
        set => SetValue(IsSecondaryButtonEnabledProperty, value);
    }

    public bool IsPrimaryButtonDestructive
    {
        get => (bool)GetValue(IsPrimaryButtonDestructiveProperty);
        set => SetValue(IsPrimaryButtonDestructiveProperty, value);
    }

    public async Task<DialogChoice> ShowAsync(Window owner, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (owner is not AppWindow appWindow)
        {
            throw new InvalidOperationException("Dialog 只能显示在 AppWindow 上.");
        }

        // Count 1 of 1 lets only one dialog per window be shown at a time; the rest wait here in
        // call order. One shown from the shown dialog's own handler would wait for it forever,
        // so it skips the queue.
        var queue = Queues.GetValue(owner, _ => new SemaphoreSlim(1, 1));
        // _deciding stays true across the whole awaited PrimaryAction, but for a Closing handler
        // only until the handler returns, so a dialog started after an await inside a Closing
        // handler queues normally.
        var nested = appWindow.DialogHost?.Children.OfType<Dialog>().Any(dialog => dialog._deciding) == true;
        // Cancellation while still waiting throws OperationCanceledException here, before the try,
        // so no semaphore is released that was never taken.
        if (!nested) await queue.WaitAsync(cancellationToken);
        try
        {
            // Once the dialog is up, cancellation closes it with None instead of throwing and
            // bypasses Closing; BeginInvoke moves the callback to the UI thread and, for an
            // already cancelled token whose callback runs at once, defers it until ShowCoreAsync
            // has set _completion.
            using var registration = cancellationToken.Register(() =>
                Dispatcher.BeginInvoke(() => _completion?.TrySetResult(DialogChoice.None)));

            return await ShowCoreAsync(appWindow);
        }
        finally
        {
            // Only a call that actually waited gives the slot back; a nested call never took it.
            if (!nested) queue.Release();
        }
    }

    /// <summary>
    /// 阻塞直到对话框关闭, 期间用嵌套消息泵保持界面响应。
    /// 非 AppWindow 同样抛 InvalidOperationException。
    /// </summary>
    public DialogChoice ShowModal(Window owner)
    {
        // ShowAsync is async, so a non-AppWindow owner yields a faulted task instead of an
        // immediate throw, and a window without a host yields an already completed task that needs
        // no frame.
        var task = ShowAsync(owner);
        if (!task.IsCompleted)
        {
            // 任务完成后退出嵌套消息泵。
            var frame = new System.Windows.Threading.DispatcherFrame();
            // Runs when the task finishes in any state, faulted included, so the nested frame
            // always ends.
            _ = task.ContinueWith(_ => frame.Continue = false,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Blocks here while still dispatching input and rendering, so the dialog stays usable.
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }

        // Returns the choice or rethrows the original exception unwrapped, not as an
        // AggregateException.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>以编程方式关闭, 可能触发(可取消的) <see cref="Closing"/>。</summary>
    public void Hide(DialogChoice choice)
    {
        // Not shown, either never or already closed: there is nothing to complete and Closing is
        // not raised.
        if (_completion is null)
        {
            return;
        }

        var args = new DialogClosingEventArgs(choice);
        // Lets a dialog opened from a Closing handler skip the window queue; the finally resets
        // the flag even if a handler throws, and that exception then reaches Hide's caller.
        _deciding = true;
        try
        {
            Closing?.Invoke(this, args);
        }
        finally
        {
            _deciding = false;
        }
        // Any handler that sets Cancel keeps the dialog open; TrySetResult ignores a second
        // completion, e.g. Escape racing a cancellation.
        if (!args.Cancel)
        {
            _completion.TrySetResult(choice);
        }
    }

    public override void OnApplyTemplate()
    {
        // Detaches from the previous template's buttons first, so a re-applied template neither
        // leaves old handlers attached nor subscribes twice.
        Unhook();
        base.OnApplyTemplate();

        _primaryButton = GetTemplateChild(PrimaryButtonPartName) as Button;
        _secondaryButton = GetTemplateChild(SecondaryButtonPartName) as Button;
        _closeButton = GetTemplateChild(CloseButtonPartName) as Button;
        _surface = GetTemplateChild(SurfacePartName) as UIElement;
        _scale = GetTemplateChild(ScalePartName) as ScaleTransform;

        if (_primaryButton is not null)
        {
            _primaryButton.Click += OnPrimaryClick;
        }

        if (_secondaryButton is not null)
        {
            _secondaryButton.Click += OnSecondaryClick;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click += OnCloseClick;
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new DialogAutomationPeer(this);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        switch (e.Key)
        {
            case Key.Escape:
                // Escape goes through Hide, so a Closing handler can still cancel it.
                Hide(DialogChoice.None);
                e.Handled = true;
                break;
            // Enter is left to a multi-line TextBox so it can insert a line break there.
            case Key.Enter when Keyboard.FocusedElement is not TextBox { AcceptsReturn: true }:
                var target = DefaultButton switch
                {
                    DialogButton.Primary => _primaryButton,
                    DialogButton.Secondary => _secondaryButton,
                    DialogButton.Close => _closeButton,
                    _ => null,
                };
                // Raising ClickEvent reaches the same Click handlers a mouse click would; a
                // disabled or hidden default button lets Enter fall through to the base handling.
                if (target is { IsEnabled: true, IsVisible: true })
                {
                    target.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, target));
                    e.Handled = true;
                    break;
                }

                base.OnKeyDown(e);
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    /// <summary>
    /// 无障碍树里的名称: 优先取 AutomationProperties.Name, 其次是字符串形式的 Title。
    /// </summary>
    private sealed class DialogAutomationPeer : FrameworkElementAutomationPeer
    {
        public DialogAutomationPeer(Dialog owner) : base(owner)
        {
        }

        /// <summary>
        /// Reported to UI Automation as a Window whose IsDialog is true, with the class name
        /// Dialog.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Window;

        protected override string GetClassNameCore() => nameof(Dialog);

        protected override bool IsDialogCore() => true;

        protected override string GetNameCore()
        {
            // A non-string Title, e.g. a TextBlock, falls back to the base name lookup.
            var name = System.Windows.Automation.AutomationProperties.GetName(Owner);
            return string.IsNullOrEmpty(name)
                ? ((Dialog)Owner).Title as string ?? base.GetNameCore()
                : name;
        }
    }

    private async Task<DialogChoice> ShowCoreAsync(AppWindow owner)
    {
        // Without a host nothing is shown and None comes back at once; ShowAsync still releases
        // the semaphore in its finally.
        var dialogHost = owner.DialogHost;
        if (dialogHost is null)
        {
            return DialogChoice.None;
        }

        // A fresh source for each show, so a reused instance never sees an old result.
        _completion = new TaskCompletionSource<DialogChoice>();

        // Remembered so focus can go back to the covered window's element after closing.
        var focusBefore = Keyboard.FocusedElement;

        var task = _completion.Task;
        // Subscribed before Add so the Loaded raised by joining the host is caught; removed in
        // finally so a later show does not stack a second subscription.
        Loaded += OnLoadedFocus;
        dialogHost.Children.Add(this);
        try
        {
            // An exception set by TrySetException rethrows here, and the finally still removes the
            // dialog and restores focus.
            return await task;
        }
        finally
        {
            Loaded -= OnLoadedFocus;
            dialogHost.Children.Remove(this);
            _completion = null;
            focusBefore?.Focus();
        }
    }

    /// <summary>
    /// 进场动画: 表面淡入, 同时从略小的比例放大到原尺寸。
    /// </summary>
    private void OnLoadedAppear(object? sender, RoutedEventArgs e)
    {
        if (_surface is not null)
        {
            Motion.Animate(_surface, OpacityProperty, 0, 1);
        }

        if (_scale is not null)
        {
            Motion.Animate(_scale, ScaleTransform.ScaleXProperty, AppearScale, 1);
            Motion.Animate(_scale, ScaleTransform.ScaleYProperty, AppearScale, 1);
        }
    }

    private void OnLoadedFocus(object? sender, RoutedEventArgs e)
    {
        // Same choice that Enter uses, so the focused button is the one Enter would click.
        var target = DefaultButton switch
        {
            DialogButton.Primary => _primaryButton,
            DialogButton.Secondary => _secondaryButton,
            DialogButton.Close => _closeButton,
            _ => null,
        };
        if (target is { IsEnabled: true, IsVisible: true })
        {
            target.Focus();
        }
        else
        {
            // 没有可聚焦的默认按钮时焦点落到对话框内第一个元素上,
            // 否则 Tab 会越出模态、回车落到被罩住的 owner 窗口.
            _ = MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    private void Unhook()
    {
        if (_primaryButton is not null)
        {
            _primaryButton.Click -= OnPrimaryClick;
        }

        if (_secondaryButton is not null)
        {
            _secondaryButton.Click -= OnSecondaryClick;
        }

        if (_closeButton is not null)
        {
            _closeButton.Click -= OnCloseClick;
        }
    }

    /// <summary>
    /// async void because it handles Click; exceptions from the action, or from closing after it,
    /// are caught below and routed to the show task.
    /// </summary>
    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        // Without an action, the primary button just asks to close with Primary, which Closing can
        // still cancel.
        if (PrimaryAction is not { } action)
        {
            Hide(DialogChoice.Primary);
            return;
        }

        // Disables the whole dialog while the action runs so a second click cannot start it again;
        // _deciding lets a dialog shown by the action open on top instead of queuing.
        IsEnabled = false;
        _deciding = true;
        try
        {
            // false keeps the dialog open, e.g. after failed validation, and the finally
            // re-enables it for another try.
            if (await action())
            {
                Hide(DialogChoice.Primary);
            }
        }
        catch (Exception ex)
        {
            // Faults the show task, so ShowAsync throws this exception and ShowCoreAsync removes
            // the dialog.
            _completion?.TrySetException(ex);
        }
        finally
        {
            IsEnabled = true;
            _deciding = false;
        }
    }

    private void OnSecondaryClick(object sender, RoutedEventArgs e) => Hide(DialogChoice.Secondary);

    /// <summary>
    /// The close button reports None, the same result as Escape.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide(DialogChoice.None);
}

/// <summary>
/// Carried by Closing: Choice is the result the dialog would return, and Hide reads Cancel only
/// after every handler has run, so the last value written wins.
/// </summary>
public sealed class DialogClosingEventArgs : EventArgs
{
    public DialogClosingEventArgs(DialogChoice choice)
    {
        Choice = choice;
    }

    public DialogChoice Choice { get; }

    public bool Cancel { get; set; }
}
