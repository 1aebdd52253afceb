/*
 * Runs a one-second timer on the UI thread that adds up active time toward a target and moves
 * through the Active, Due, OnBreak and Paused states. It raises Changed on every visible change
 * and BreakStarted when the break should begin. The overlay or menu then reports back through
 * CompleteBreak, SkipBreak or SnoozeBreak, each of which records a statistic and resets the cycle.
 * Session lock, disconnect and suspend events are marshalled onto the dispatcher. An absence at
 * least one break long restarts the cycle, and leaving mid-break counts that break as completed.
 * Settings changes retarget a running normal interval but leave a snooze untouched.
 */
using System.Windows.Threading;
using Microsoft.Win32;

namespace EyeRest.Core;

/// <summary>Master cycle: active → break due → on break → active.</summary>
public sealed class BreakScheduler : IDisposable
{
    private readonly SettingsService _settings;
    private readonly StatsStore _stats;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Captured in the constructor because SystemEvents raise their events on another thread; the
    /// handlers BeginInvoke through this, so the scheduler must be built on the thread that owns
    /// the timer and the UI.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Active time counted since the current cycle opened; it grows only in Tick and only while the
    /// user is not naturally resting.
    /// </summary>
    private TimeSpan _accumulated;
    private TimeSpan _target;
    /// <summary>
    /// True while _target comes from SnoozeMinutes. It stops OnSettingsChanged from replacing a
    /// snooze, and it lets idle time reset a snooze even when nothing has accumulated yet.
    /// </summary>
    private bool _targetIsSnooze;
    /// <summary>
    /// Start of the current absence; the ??= in OnAway keeps the earliest moment when lock and
    /// suspend both fire.
    /// </summary>
    private DateTime? _awaySince;
    private DateTime _lastTick = DateTime.UtcNow;

    public SchedulerState State { get; private set; } = SchedulerState.Active;
    public DateTime? PausedUntil { get; private set; }
    public DeferReason DeferReason { get; private set; } = DeferReason.None;

    /// <summary>Overrides the interval with a number of seconds, for debugging; never exposed in Settings.</summary>
    public int? DebugIntervalSeconds { get; set; }

    public event Action? Changed;
    public event Action? BreakStarted;
    public event Action<bool>? BreakAborted; // arg: abortedByLocking

    public BreakScheduler(SettingsService settings, StatsStore stats)
    {
        _settings = settings;
        _stats = stats;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Read before DebugIntervalSeconds can be set, so a debug override only takes hold at the
        // next NewCycle or settings change.
        _target = Interval;

        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();

        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _settings.Changed += OnSettingsChanged;
    }

    private TimeSpan Interval => DebugIntervalSeconds is int s
        ? TimeSpan.FromSeconds(s)
        : TimeSpan.FromMinutes(_settings.Current.IntervalMinutes);

    private TimeSpan BreakLength => TimeSpan.FromSeconds(_settings.Current.BreakSeconds);

    /// <summary>
    /// Example: target 20:00 and accumulated 18:30 gives 1:30. An overshoot clamps to zero, and
    /// every non-Active state reports zero.
    /// </summary>
    public TimeSpan TimeUntilBreak =>
        State == SchedulerState.Active ? _target - _accumulated is var r && r < TimeSpan.Zero ? TimeSpan.Zero : r : TimeSpan.Zero;

    /// <summary>
    /// Resets _lastTick so the time between construction and Start is not seen as one suspended
    /// gap.
    /// </summary>
    public void Start() { _lastTick = DateTime.UtcNow; _timer.Start(); }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        var dt = now - _lastTick;
        _lastTick = now;
        // A wall clock set backwards yields a negative delta, which is counted as no time at all.
        if (dt < TimeSpan.Zero) dt = TimeSpan.Zero;
        // The timer keeps firing while the session is locked or disconnected: that time is not
        // counted and no break begins while nobody is there; OnBack settles the absence.
        if (_awaySince is not null) return;

        // A huge gap means the process was suspended (debugger, laptop sleep)
        // without us hearing about it. If that gap was a full break's length,
        // there is nothing left to serve: open with a fresh interval instead
        // of firing a break the instant things resume.
        if (dt > TimeSpan.FromSeconds(15))
        {
            // Example: with a 20 s break, a 40 s gap opens a new cycle, while a 10 s gap returns
            // without adding anything. A pause or an open break is left alone.
            if (State is SchedulerState.Active or SchedulerState.Due && dt >= BreakLength)
                NewCycle();
            return;
        }

        switch (State)
        {
            case SchedulerState.Paused:
                // PausedUntil is local time, set that way by Pause; null means paused until Resume
                // is called.
                if (PausedUntil is { } until && DateTime.Now >= until) Resume();
                break;

            case SchedulerState.Active:
            {
                // Natural idle is the same signal as a deliberate lock, only
                // shorter: we are away now, so the eyes are resting now.
                if (IsNaturallyResting())
                {
                    // If a countdown is running (or a snooze), being away is
                    // rest for free: open a new cycle from now, so the next
                    // break comes a full interval after the user sits down.
                    if (_accumulated > TimeSpan.Zero || _targetIsSnooze)
                        NewCycle();
                    break;
                }
                _accumulated += dt;
                // Once Due, later ticks keep retrying TryBeginDueBreak each second until no
                // deferral applies.
                if (_accumulated >= _target)
                {
                    State = SchedulerState.Due;
                    TryBeginDueBreak();
                }
                break;
            }

            case SchedulerState.Due:
                TryBeginDueBreak();
                break;

            case SchedulerState.OnBreak:
                break; // the overlay window owns the countdown
        }
    }

    /// <summary>Away from the keyboard long enough that the break already happened while they were gone.</summary>
    private bool IsNaturallyResting() =>
        _settings.Current.IdleCountsAsBreak &&
        ActivityMonitor.IdleTime >= BreakLength &&
        !ActivityMonitor.IsDisplayRequired();

    /// <summary>
    /// Changed fires only when the deferral reason differs from the last one, so the UI is not
    /// refreshed every second while a break stays deferred.
    /// </summary>
    private void TryBeginDueBreak()
    {
        // If the user is already resting (idle with no video playing), the break
        // is simply taken: open a fresh interval and leave the overlay closed.
        if (IsNaturallyResting())
        {
            NewCycle();
            return;
        }
        var reason = InterruptionDetector.Check(_settings.Current);
        var changed = reason != DeferReason;
        DeferReason = reason;
        if (reason == DeferReason.None)
            BeginBreak();
        else if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Changed fires before BreakStarted, so listeners already see State as OnBreak when the
    /// overlay is asked to open.
    /// </summary>
    private void BeginBreak()
    {
        State = SchedulerState.OnBreak;
        DeferReason = DeferReason.None;
        Changed?.Invoke();
        BreakStarted?.Invoke();
    }

    private void NewCycle(bool raise = true)
    {
        State = SchedulerState.Active;
        _accumulated = TimeSpan.Zero;
        _target = Interval;
        _targetIsSnooze = false;
        DeferReason = DeferReason.None;
        if (raise) Changed?.Invoke();
    }

    // Public actions

    public void TakeBreakNow()
    {
        // Works from Active, Due or Paused; clearing PausedUntil ends any pause so the break can
        // start at once.
        if (State == SchedulerState.OnBreak) return;
        PausedUntil = null;
        BeginBreak();
    }

    public void CompleteBreak()
    {
        if (State != SchedulerState.OnBreak) return;
        // The statistic is saved before NewCycle, so StatsStore.Changed fires ahead of this
        // scheduler's Changed.
        _stats.RecordCompleted();
        NewCycle();
    }

    public void SkipBreak()
    {
        if (State != SchedulerState.OnBreak) return;
        _stats.RecordSkipped();
        NewCycle();
    }

    public void SnoozeBreak()
    {
        if (State != SchedulerState.OnBreak) return;
        _stats.RecordSnoozed();
        State = SchedulerState.Active;
        _accumulated = TimeSpan.Zero;
        // A debug override shortens a snooze to 10 seconds; otherwise SnoozeMinutes, already
        // clamped to 1..30.
        _target = DebugIntervalSeconds is not null
            ? TimeSpan.FromSeconds(10)
            : TimeSpan.FromMinutes(_settings.Current.SnoozeMinutes);
        _targetIsSnooze = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// A null duration gives an open-ended pause that only Resume or TakeBreakNow ends.
    /// </summary>
    public void Pause(TimeSpan? duration) => PauseUntil(duration is { } d ? DateTime.Now + d : null);

    public void PauseUntil(DateTime? until)
    {
        // Passing false lets the overlay close without a completion being counted; no statistic is
        // recorded for it.
        if (State == SchedulerState.OnBreak) BreakAborted?.Invoke(false);
        State = SchedulerState.Paused;
        PausedUntil = until;
        Changed?.Invoke();
    }

    public void Resume()
    {
        PausedUntil = null;
        NewCycle();
    }

    // Locking and sleep: breaks belong to people who are there to take them

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Other switch reasons, such as logon or logoff, are ignored.
        switch (e.Reason)
        {
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
            case SessionSwitchReason.SessionLock:
                _dispatcher.BeginInvoke(OnAway);
                break;
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
            case SessionSwitchReason.SessionUnlock:
                _dispatcher.BeginInvoke(OnBack);
                break;
        }
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend) _dispatcher.BeginInvoke(OnAway);
        else if (e.Mode == PowerModes.Resume) _dispatcher.BeginInvoke(OnBack);
    }

    private void OnAway()
    {
        _awaySince ??= DateTime.UtcNow;
        // They left mid-break: the break happened while they were away.
        if (State == SchedulerState.OnBreak)
        {
            // The abort event carries true and CompleteBreak records a completed break, since the
            // user stepped away.
            BreakAborted?.Invoke(true);
            CompleteBreak();
        }
    }

    private void OnBack()
    {
        // A return with no recorded absence, such as an unlock seen first after startup, changes
        // nothing.
        if (_awaySince is not { } away) return;
        _awaySince = null;
        // Moving _lastTick forward means the time away is neither added to the countdown nor seen
        // by Tick as a gap.
        _lastTick = DateTime.UtcNow;
        // Example: with a 20 s break, five minutes locked opens a new cycle, but ten seconds
        // locked resumes the countdown where it stopped.
        if (State is SchedulerState.Active or SchedulerState.Due &&
            (DateTime.UtcNow - away) >= BreakLength)
            NewCycle();
    }

    private void OnSettingsChanged()
    {
        // Only a running normal interval is retargeted; Due, OnBreak, Paused and snooze targets
        // keep their value.
        if (State == SchedulerState.Active && !_targetIsSnooze)
        {
            _target = Interval;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The SystemEvents events are static and would otherwise keep this instance reachable and
    /// calling back after disposal.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _settings.Changed -= OnSettingsChanged;
    }
}
