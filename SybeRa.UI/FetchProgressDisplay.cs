using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// The status-bar text for file fetches: the first open request's stage, with the time
/// it has waited, and the counts the work declares.
/// </summary>
internal sealed class FetchProgressDisplay
{
  // Text is rendered in the language current when the display was created.
  private readonly Language _language = UiText.CurrentLanguage;
  private readonly List<Request> _requests = [];

  private readonly Dispatcher _dispatcher;

  private readonly Action<string> _show;

  private readonly Func<TimeSpan> _clock;

  private readonly DispatcherTimer _timer;

  private bool _active;

  // The counts the work has declared; null until it does.
  private int? _fetched;

  private int? _total;

  public FetchProgressDisplay(
      Dispatcher dispatcher, Action<string> show, Func<TimeSpan> clock = null)
  {
    _dispatcher = dispatcher;
    _show = show;

    Stopwatch watch = Stopwatch.StartNew();
    // A stopwatch gives a monotonic clock for wait times. Tests can supply their own.
    _clock = clock ?? (() => watch.Elapsed);

    // Redraws the elapsed time once a second while a request waits.
    _timer = new(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
    _timer.Tick += (_, _) => Tick();
  }

  internal bool TimerRunning => _timer.IsEnabled;

  public void Reset(bool active)
  {
    // Ended requests ignore later reports, so leftover work cannot draw into the new session.
    _timer.Stop();
    foreach (Request request in _requests)
      request.End();
    _requests.Clear();
    _active = active;
    _fetched = _total = null;
  }

  // One per file opened. Only the first open request is shown; a request begun while
  // the display is inactive is never shown.
  public Request Begin()
  {
    Request request = new(this);
    if (_active)
      _requests.Add(request);
    return request;
  }

  // Declared counts accompany the stage text.
  public void Counts(int fetched, int total)
  {
    _fetched = fetched;
    _total = total;
    Render();
  }

  // Ends every open request and shows the given stage as the final word.
  public void Work(FetchStageKind kind)
  {
    using UiText.LanguageScope scope = UiText.Use(_language);
    foreach (Request request in _requests)
      request.End();
    _requests.Clear();
    _timer.Stop();
    // An inactive display still clears its requests but shows nothing.
    if (_active)
      _show(FetchStageText.Format(new FetchStage(kind, 0, null), TimeSpan.Zero, _fetched, _total));
  }

  internal void Tick() => Render();

  // Shows the first open request's stage; the timer runs only while that stage waits.
  private void Render()
  {
    using UiText.LanguageScope scope = UiText.Use(_language);
    (FetchStage stage, TimeSpan since) entry = _requests.FirstOrDefault()?.Snapshot() ?? (null, TimeSpan.Zero);

    if (_active && entry.stage?.Kind == FetchStageKind.WaitingForResponse)
      _timer.Start();
    else
      _timer.Stop();

    if (!_active || entry.stage is null)
      return;

    // Elapsed time counts from the last waiting report. For example, a wait reported at 3 s and a
    // clock at 8 s show 5 s.
    _show(FetchStageText.Format(entry.stage, _clock() - entry.since, _fetched, _total));
  }

  // One file's progress. Reports may arrive on any thread: those off the UI thread are
  // marshalled to the dispatcher, and a burst of them between two dispatcher turns
  // collapses to one render of the latest stage.
  internal sealed class Request(FetchProgressDisplay owner)
      : IProgress<FetchStage>, IDisposable
  {
    private readonly object _gate = new();

    // The stage and the instant its wait began are read and written together.
    private FetchStage _stage;

    private TimeSpan _waitingSince;

    private bool _queued;

    private bool _ended;

    internal (FetchStage stage, TimeSpan waitingSince) Snapshot()
    {
      lock (_gate)
        return (_stage, _waitingSince);
    }

    public void Report(FetchStage value)
    {
      TimeSpan at = owner._clock();

      // On the UI thread the report renders at once.
      bool uiThread = owner._dispatcher.CheckAccess();

      lock (_gate)
      {
        if (_ended)
          return;
        // Only a waiting stage restarts the wait clock. Other stages keep the previous start.
        if (value.Kind == FetchStageKind.WaitingForResponse)
          _waitingSince = at;
        _stage = value;

        if (!uiThread)
        {
          // A render is already queued and will read this newer stage, so no second one is posted.
          if (_queued)
            return;
          _queued = true;
        }
      }

      if (uiThread)
      {
        owner.Render();
        return;
      }

      // A dispatcher that has begun shutting down no longer gets queued work.
      if (!owner._dispatcher.HasShutdownStarted)
        owner._dispatcher.BeginInvoke(() =>
        {
          // Cleared before rendering, so a report arriving during the render queues another one.
          lock (_gate) { _queued = false; if (_ended) return; }
          owner.Render();
        });
    }

    internal void End()
    {
      lock (_gate)
        _ended = true;

    }

    // Ends the request, drops it from the display and redraws.
    public void Dispose()
    {
      End();
      // Rendering after removal shows the next open request, if there is one.
      owner._requests.Remove(this);
      owner.Render();
    }
  }
}
