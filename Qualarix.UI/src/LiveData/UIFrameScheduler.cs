using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;

namespace Qualarix.UI.LiveData;

/// <summary>
/// Runs queued UI work once per rendered frame on its dispatcher's thread. Work that does not fit
/// in one frame's budget waits for the next frame, so a burst of changes never stalls input or
/// rendering.
/// </summary>
public sealed class UIFrameScheduler
{
    /// <summary>
    /// Half of a 60 Hz frame, which leaves the other half to layout and rendering.
    /// </summary>
    private static readonly long FrameBudget = Stopwatch.Frequency / 120;

    private static readonly ConditionalWeakTable<Dispatcher, UIFrameScheduler> Schedulers = new();

    private readonly Dispatcher _dispatcher;
    private readonly Lock _gate = new();
    private readonly Queue<IUIFrameWork> _queue = new();
    private readonly HashSet<IUIFrameWork> _queued = new(ReferenceEqualityComparer.Instance);
    private bool _hooked;

    private UIFrameScheduler(Dispatcher dispatcher) => _dispatcher = dispatcher;

    /// <summary>
    /// One scheduler per dispatcher, so all work of one UI thread shares one frame budget.
    /// </summary>
    public static UIFrameScheduler For(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);

        return Schedulers.GetValue(dispatcher, static target => new UIFrameScheduler(target));
    }

    /// <summary>
    /// Safe from any thread. Work already queued is not queued twice, so several requests
    /// before a frame give one run.
    /// </summary>
    public void Schedule(IUIFrameWork work)
    {
        ArgumentNullException.ThrowIfNull(work);

        using (_gate.EnterScope())
        {
            if (!_queued.Add(work))
            {
                return;
            }

            _queue.Enqueue(work);
            if (_hooked)
            {
                return;
            }

            _hooked = true;
        }

        // Rendering belongs to the dispatcher's thread, so the handler is added there. It stays
        // only while work is queued: an attached handler makes WPF render every frame.
        _dispatcher.BeginInvoke(DispatcherPriority.Normal, () => CompositionTarget.Rendering += OnRendering);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        long deadline = Stopwatch.GetTimestamp() + FrameBudget;
        var again = new List<IUIFrameWork>();

        while (Stopwatch.GetTimestamp() < deadline)
        {
            IUIFrameWork work;
            using (_gate.EnterScope())
            {
                if (!_queue.TryDequeue(out work!))
                {
                    break;
                }

                // Released before running, so a change during the run queues the work again.
                _queued.Remove(work);
            }

            if (work.Run(deadline))
            {
                again.Add(work);
            }
        }

        using (_gate.EnterScope())
        {
            foreach (var work in again)
            {
                if (_queued.Add(work))
                {
                    _queue.Enqueue(work);
                }
            }

            if (_queue.Count > 0)
            {
                return;
            }

            _hooked = false;
        }

        CompositionTarget.Rendering -= OnRendering;
    }
}
