/*
 * Runs one rest break as a phase machine driven by the WPF per-frame rendering callback.
 * BeginBreak either plays a CurtainSet, whose timed callbacks prepare and then reveal the tiles,
 * or shows a corner warning that OnFrame turns into the countdown after three seconds. While
 * counting, each frame sets every tile's progress ring and numeral. Snooze, skip, an aborted break
 * and completion all end in Leave or Finish, which unhook the frame handler, retire the tiles and
 * return the phase to Idle. CurtainSet keeps a generation number so that a cancelled curtain never
 * calls back into a later break.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using EyeRest.Audio;
using EyeRest.Core;
using EyeRest.Interop;

namespace EyeRest.UI;

/// <summary>
/// The rest break. One overlay window per monitor, each drawn by <see cref="TileWindow"/>.
/// </summary>
public sealed class BreakWidget
{
    /// <summary>
    /// Tiles created so far, indexed like the monitors. Finish empties it, so each break builds
    /// fresh windows.
    /// </summary>
    private readonly List<TileWindow> _pool = [];
    /// <summary>
    /// The tiles of the current break, one per monitor in _monitors order.
    /// </summary>
    private readonly List<TileWindow> _tiles = [];
    private List<MonitorArea> _monitors = [];
    private readonly BreakScheduler _scheduler;
    private readonly SoundEngine _sound;
    private readonly SettingsService _settings;
    private readonly CurtainSet _curtain = new();
    private readonly Stopwatch _clock = new();
    private Phase _phase;
    private double _duration;
    /// <summary>
    /// The whole second last written to the tiles, so a numeral fades only when the displayed value
    /// changes.
    /// </summary>
    private int _shown;
    private bool _rendering;
    private string _line = "";
    /// <summary>
    /// Guards PrepareTiles, which both the curtain's prepare timer and ShowTiles may call during
    /// one break.
    /// </summary>
    private bool _tilesReady;

    public static bool Capturable { get; set; }

    public static bool AppClosing { get; set; }

    private enum Phase { Idle, Curtain, CornerWarning, Intro, Away, Final, Leaving }

    /// <summary>
    /// Seconds of the countdown before the intro hints fade and the phase moves to Away.
    /// </summary>
    private const double IntroHold = 2.6;
    internal const double NumeralHeight = 66.0;
    internal const int WarningMs = 3000;

    public bool IsBusy => _phase != Phase.Idle;

    public BreakWidget(BreakScheduler scheduler, SoundEngine sound, SettingsService settings)
    {
        _scheduler = scheduler;
        _sound = sound;
        _settings = settings;
        // An aborted break takes the overlay down.
        _scheduler.BreakAborted += _ => Leave();
    }

    // --- Entry ---

    public void BeginBreak()
    {
        // A break already in any phase, including Leaving, ignores a new request.
        if (_phase != Phase.Idle) return;

        _duration = _settings.Current.BreakSeconds;
        _line = BreakLines.Next();
        _monitors = Placement.AllMonitors(Placement.ActiveMonitor());

        _phase = _settings.Current.CornerWarning ? Phase.CornerWarning : Phase.Curtain;
        _tilesReady = false;

        _sound.Prepare();

        if (_phase == Phase.Curtain)
            // The veil fades in over the running apps; the break's tiles are
            // prepared and shown only once the curtain hands off.
            _curtain.Play(_monitors, _line, _sound.StartBreak, PrepareTiles, ShowTiles);
        else
        {
            // The corner warning is the last stop before a full overlay; every
            // tile must be in place before its first frame paints.
            PrepareTiles();
            // The warning path skips the curtain entirely; OnFrame calls ShowTiles once WarningMs
            // have passed on the clock started below.
            foreach (var t in _tiles) t.ShowWarning(_line);
            _sound.StartBreak();
            StartClock();
        }
    }

    private void PrepareTiles()
    {
        // Runs at most once per break and never after Leave has moved the phase on, so a late
        // curtain timer creates nothing.
        if (_phase is not (Phase.CornerWarning or Phase.Curtain) || _tilesReady) return;

        _tilesReady = true;
        // One seed is shared by every tile, so all monitors receive the same value for this break.
        var seed = Random.Shared.Next();
        _tiles.Clear();

        for (var i = 0; i < _monitors.Count; i++)
        {
            // Grows the pool on demand; pool slot i is paired with monitor i.
            if (_pool.Count <= i) _pool.Add(NewTile());
            _pool[i].Prepare(_monitors[i], seed, NumeralHeight);
            _tiles.Add(_pool[i]);
        }
    }

    private TileWindow NewTile()
    {
        var tile = new TileWindow(_settings);
        tile.SnoozeClicked += Snooze;
        tile.SkipHeld += Skip;
        tile.SkipHoldStarted += () => _sound.Play(Cue.Click);
        return tile;
    }

    private void ShowTiles()
    {
        // A handoff arriving after the break was left finds Idle or Leaving here and does nothing.
        if (_phase is not (Phase.CornerWarning or Phase.Curtain)) return;

        PrepareTiles();
        var number = ((int)_duration).ToString();
        foreach (var t in _tiles) t.Enter(number, NumeralHeight, _line);
        // Matches the numeral just entered, so OnFrame's first frame does not fade to the same
        // number again.
        _shown = (int)_duration;
        _phase = Phase.Intro;
        // Restarts the clock even after the corner warning, so countdown time is measured from the
        // reveal and not from the warning.
        StartClock();
        _sound.BeginCountdown((int)_duration);
    }

    private void StartClock()
    {
        _clock.Restart();
        // The flag keeps OnFrame from being subscribed twice when the warning path calls
        // StartClock a second time.
        if (!_rendering)
        {
            CompositionTarget.Rendering += OnFrame;
            _rendering = true;
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var t = _clock.Elapsed.TotalSeconds;

        if (_phase == Phase.CornerWarning)
        {
            if (_clock.ElapsedMilliseconds >= WarningMs)
                ShowTiles();
        }
        else if (_phase is Phase.Intro or Phase.Away or Phase.Final)
        {
            // Finish clears the tile lists, so returning here skips all remaining per-frame work.
            if (t >= _duration) { Finish(); _scheduler.CompleteBreak(); return; }

            var prog = t / _duration;
            foreach (var tile in _tiles) tile.Tile.Enso.Progress = prog;

            // Ceiling keeps the numeral on the upper second: with 20 seconds and t = 17.2, 2.8
            // remain and 3 is shown, which also triggers EnterFinal(3).
            var remaining = (int)Math.Ceiling(_duration - t);

            // Both checks can pass on one frame, for example with a duration of 3 seconds or less,
            // so a break can go from Intro straight to Final.
            if (_phase == Phase.Intro && t >= IntroHold) EnterAway();
            if (_phase is Phase.Away or Phase.Intro && remaining <= 3) EnterFinal(remaining);

            if (remaining != _shown)
            {
                _shown = remaining;
                foreach (var tile in _tiles)
                    tile.Tile.FadeTo(remaining.ToString(), NumeralHeight, false);
            }
        }

        // Steps the tiles in every phase, including Leaving, so their exit animations keep running
        // until Finish.
        foreach (var tile in _tiles) tile.Step();
    }

    // --- Phase changes ---

    private void EnterAway()
    {
        _phase = Phase.Away;
        foreach (var tile in _tiles)
            tile.Tile.SetPrompt("", false, 900);   // the overhead hints fade first
    }

    private void EnterFinal(int remaining)
    {
        _phase = Phase.Final;
        _shown = remaining;
        foreach (var tile in _tiles)
        {
            tile.Tile.SetPrompt("", false, 200);
            tile.Tile.SetCaption("", false, 200);
            tile.Tile.FadeTo(remaining.ToString(), NumeralHeight, false);
        }
    }

    // --- Dismissal ---

    private void Snooze()
    {
        // Buttons pressed before the countdown or while leaving are ignored.
        if (_phase is not (Phase.Intro or Phase.Away or Phase.Final)) return;
        _sound.Play(Cue.Snooze);
        _scheduler.SnoozeBreak();
        Leave();
    }

    private void Skip()
    {
        if (_phase is not (Phase.Intro or Phase.Away or Phase.Final)) return;
        _sound.Play(Cue.Skip);
        _scheduler.SkipBreak();
        Leave();
    }

    public void Leave()
    {
        // A second Leave, for instance from BreakAborted after a skip, returns here.
        if (_phase is Phase.Idle or Phase.Leaving) return;

        _sound.CancelBreak();

        // Without tiles on screen there is nothing to animate out, so the curtain is cancelled and
        // the widget resets at once.
        if (_phase == Phase.Curtain || _tiles.Count == 0)
        {
            _curtain.Cancel();
            Finish();
            return;
        }

        // Setting Leaving first stops OnFrame from counting and blocks further dismissals while
        // tiles animate out.
        _phase = Phase.Leaving;
        // Only the first tile receives the Finish callback, so Finish runs once however many
        // monitors there are.
        for (var i = 0; i < _tiles.Count; i++)
            _tiles[i].Leave(i == 0 ? Finish : null);
    }

    private void Finish()
    {
        if (_rendering)
        {
            CompositionTarget.Rendering -= OnFrame;
            _rendering = false;
        }

        _clock.Stop();

        // Every pooled tile is retired, not only this break's, and the pool is emptied.
        foreach (var tile in _pool) tile.Retire();
        _pool.Clear();
        _tiles.Clear();

        _phase = Phase.Idle;

        // Give the retire animations a moment to let go of their pages, then
        // drop the working set. Never trim while a break is starting again or
        // sound is still playing.
        After(WarningMs, TrimWhenQuiet);
    }

    private void TrimWhenQuiet()
    {
        // A break that started within the delay has changed the phase, so the trim is dropped.
        if (_phase != Phase.Idle) return;
        // Polls again every two seconds until sound playback ends.
        if (_sound.Busy) { After(2000, TrimWhenQuiet); return; }
        Native.TrimMemory();
    }

    private static void After(int ms, Action action)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        // Stopping inside Tick makes each timer fire exactly once.
        t.Tick += (_, _) => { t.Stop(); action(); };
        t.Start();
    }
}

/// <summary>The running apps behind a veil, one per monitor.</summary>
internal sealed class CurtainSet
{
    private const int TextOutMs = 2750;
    private const int PrepareMs = 2800;

    /// <summary>
    /// Incremented by every Play and every Cancel; each continuation compares its captured value
    /// and stops if it differs.
    /// </summary>
    private int _generation;                                    // a cancelled play captures nothing

    private readonly List<BreakCurtain> _curtains = [];

    public async void Play(IReadOnlyList<MonitorArea> monitors, string line, Action shown, Action prepare, Action handoff)
    {
        var gen = ++_generation;
        // Read once so that every monitor's capture uses the same theme.
        var dark = ThemeManager.IsDark;

        // Captures run in parallel on the thread pool; Task.WhenAll keeps results in monitor
        // order, and a failed capture becomes null.
        var veils = await Task.WhenAll(monitors.Select(m => Task.Run(() =>
        {
            try { return BreakCurtain.Capture(m, dark); }
            catch (Exception e) { App.LogError(e); return null; }              // curtain only - the break stands
        })));
        var live = new List<BreakCurtain>();

        // Existing curtains are retired and replaced only when this play is still current.
        if (gen == _generation)                                 // not cancelled while we were capturing
        {
            foreach (var c in _curtains) c.Retire();
            _curtains.Clear();
            for (var i = 0; i < monitors.Count; i++)
            {
                var veil = veils[i];
                if (veil is null) continue;
                // Clearing the slot transfers ownership, so the dispose loop below skips captures
                // that became curtains.
                veils[i] = null;                                // from here the curtain owns it

                var curtain = new BreakCurtain();
                curtain.SetLine(line);
                _curtains.Add(curtain);                         // before Present, so Cancel always finds it
                try { curtain.Present(monitors[i], veil); live.Add(curtain); }
                catch (Exception e) { App.LogError(e); }        // the others still stand; the tiles remain
            }
        }

        // Never leave a capture behind - cancelled, superseded, or failed to become a curtain.
        foreach (var veil in veils) veil?.Dispose();

        // A cancelled or superseded play stops here after disposing its captures.
        if (gen != _generation) return;
        // When no curtain could be shown, the break start sound and tile handoff run immediately.
        if (live.Count == 0) { shown(); handoff(); return; }    // nothing could be curtained: the break needs no capture

        await NextFrame();                                      // let the veil paint before revealing it
        await NextFrame();
        if (gen != _generation) return;                         // cancelled while painting: nothing to reveal

        shown();                                                // its first frame is on screen; only now is the wait bounded
        foreach (var c in live) c.Begin();

        // The three timers fire 2750, 2800 and 3000 ms after the reveal, so tiles are prepared 200
        // ms before they are shown, and any of them is skipped once the generation changes.
        After(TextOutMs, gen, () => live.ForEach(c => c.TextOut()));     // text rests, then fades out
        After(PrepareMs, gen, prepare);                                  // tiles instantiate while hidden
        After(3000, gen, () =>                                           // ...and a beat later the veil lets go
        {
            handoff();
            live.ForEach(c => c.Dissolve());
        });
    }

    public void Cancel()
    {
        // Bumping the generation voids every pending timer and await continuation of earlier
        // plays.
        _generation++;
        foreach (var c in _curtains) c.Cancel();
    }

    private static Task NextFrame()
    {
        // Wait out the next rendered frame.
        var tcs = new TaskCompletionSource();
        EventHandler? tick = null;
        // The handler removes itself, so the task completes on the first frame after subscription
        // only.
        tick = (_, _) => { CompositionTarget.Rendering -= tick; tcs.TrySetResult(); };
        CompositionTarget.Rendering += tick;
        return tcs.Task;
    }

    private void After(int ms, int gen, Action action)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        // The generation is checked at fire time, not at scheduling time.
        t.Tick += (_, _) => { t.Stop(); if (gen == _generation) action(); };
        t.Start();
    }
}
