using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>
/// What this process seems to be doing with its own CPU, sampled once every <see cref="SampleWindow"/> -- and only complained
/// about when it holds the machine at <see cref="HotPercentOfMachine"/>+ with nothing running.
/// </summary>
/// <remarks>
/// The measure has to be the kind that CONFIRMS something. The two ones that do not are:
/// - engine protocol round-trips. A broken dispatcher tends to kill exactly the traffic that would otherwise show it;
/// - a stopwatch around suspected work. It answers "how long did that take", never "is that what is wrong".
///
/// So this samples what the OS counts and attributes it afterwards: the process's CPU time, the GC's collection counts,
/// the dispatcher's operation count, and the CPU time each thread has accrued. The interpretation lives in
/// <see cref="Evaluate"/>, kept apart from the sampling so the headless suite can state it without a process to sample.
/// </remarks>
public static class SelfDiagnostics
{
    /// <summary>How long one observation lasts, and how often one is taken.</summary>
    private static readonly TimeSpan SampleWindow = TimeSpan.FromSeconds(30);
    /// <summary>Less than this and there is no report, whatever else was going on.</summary>
    private const double HotPercentOfMachine = 8;
    /// <summary>Never more often than this, however long the complaint keeps holding.</summary>
    private static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// These statics are shared by the timer thread, WorkStarted/WorkEnded callers and the
    /// dispatcher hook; only the two counters go through Interlocked.
    /// </summary>
    private static System.Threading.Timer? _timer;
    private static Sample? _previous;
    private static uint _uiThreadId;
    private static DateTime _lastReportUtc = DateTime.MinValue;
    private static int _consecutiveHot;
    private static int _workInProgress;
    private static long _dispatcherOps;

    /// <summary>The calling thread's native id -- the one the UI thread reports itself as.</summary>
    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    // A spinner that is animating by design costs the machine a composition every frame for as long as it turns, and
    // none of this app's work has become more correct by taking longer, so a sample that happens mid-turn says nothing
    // about whether something is stuck. Bracket a turn with these two calls as well and the process is exempt while one
    // is in flight.

    /// <summary>A spinner just kept turning: work that is running on purpose is neither evidence nor the problem.</summary>
    public static void WorkStarted() => Interlocked.Increment(ref _workInProgress);

    /// <summary>The spinner stopped behind the overlay; idle again, to be judged.</summary>
    public static void WorkEnded() => Interlocked.Decrement(ref _workInProgress);

    /// <summary>
    /// Start watching, once. Counts every dispatcher operation as it is posted, which is both how often the UI was spoken
    /// to and the quickest signal a round-trip handler accidentally drives.
    /// </summary>
    public static void Start(Dispatcher dispatcher)
    {
        // Start is idempotent only for sequential calls, because the check and the assignment are
        // not atomic.
        if (_timer is not null)
        {
            return;
        }
        // This must run on the UI thread, because the id captured here is the one Evaluate treats
        // as the UI thread.
        _uiThreadId = GetCurrentThreadId();
        dispatcher.Hooks.OperationPosted += (_, _) => Interlocked.Increment(ref _dispatcherOps);
        // The first callback fires one window after Start, and it only seeds _previous, so the
        // earliest possible report comes three windows in (90 s).
        _timer = new System.Threading.Timer(_ => SafeSample(), state: null, SampleWindow, SampleWindow);
    }

    private static void SafeSample()
    {
        try
        {
            SampleOnce();
        }
        // One route into the counters said no: stop, and spend nothing on it again.
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // The timer disposes itself from inside its own callback. Once it is null, Start may
            // arm a fresh one.
            _timer?.Dispose();
            _timer = null;
        }
    }

    private static void SampleOnce()
    {
        Sample sample = Capture();
        Sample? previous = _previous;
        _previous = sample;
        // A single sample gives no deltas, so the first tick only records a baseline.
        if (previous is null)
        {
            return;
        }

        string? reading = Evaluate(previous, sample, busy: Volatile.Read(ref _workInProgress) > 0, Environment.ProcessorCount);
        if (reading is null)
        {
            // Any quiet or busy window resets the streak, so only back-to-back hot windows count.
            _consecutiveHot = 0;
            return;
        }

        // The second consecutive hot window is the signal; then it is reported, then quiet again.
        if (++_consecutiveHot < 2)
        {
            return;
        }
        // _lastReportUtc starts at MinValue, so the first qualifying streak always reports.
        if (DateTime.UtcNow - _lastReportUtc < RepeatAfter)
        {
            return;
        }
        _lastReportUtc = DateTime.UtcNow;
        // A null folder means the file could not be written, and the log line then carries the
        // reading alone.
        string? folder = DiagnosticFiles.TryWrite("highcpu", reading);
        AppLog.Warn(folder is null ? reading : $"{reading} (also written to {folder})");
    }

    /// <summary>What the process has accrued so far, per thread and all together.</summary>
    internal static Sample Capture()
    {
        using Process self = Process.GetCurrentProcess();
        // A thread that has exited while the list is walked throws when asked, and that is not worth the whole sample.
        var perThread = new Dictionary<uint, TimeSpan>();
        var state = new Dictionary<uint, string>();
        foreach (ProcessThread thread in self.Threads)
        {
            try
            {
                // A thread that fails here is left out of this sample entirely, with no state
                // recorded for it either.
                perThread[(uint)thread.Id] = thread.TotalProcessorTime;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                continue;
            }
            try
            {
                state[(uint)thread.Id] = thread.ThreadState.ToString();
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // The time was taken; what it was doing is a nicety, and not on every platform.
            }
        }
        return new Sample(
            DateTime.UtcNow,
            self.TotalProcessorTime,
            GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
            Interlocked.Read(ref _dispatcherOps),
            perThread,
            ThreadPool.CompletedWorkItemCount,
            state);
    }

    /// <summary>
    /// Says what two samples mean, or nothing. Pure, so the headless suite can state the rule next to its neighbours.
    /// </summary>
    /// <param name="busy">The GUI accounted for its own CPU -- a spinner turned -- so the sample says nothing about whether anything is stuck.</param>
    internal static string? Evaluate(Sample previous, Sample current, bool busy, int processorCount, uint uiThreadId = 0)
    {
        // Busy is checked first, so a spinner suppresses the report even at 100% CPU.
        if (busy)
        {
            return null;
        }

        double wallSeconds = (current.Utc - previous.Utc).TotalSeconds;
        // Defined before the guard below, but only called after it, so the division never sees
        // zero.
        double PercentOfMachine(double seconds) => 100.0 * seconds / (wallSeconds * processorCount);

        if (wallSeconds <= 0 || processorCount <= 0)
        {
            return null;
        }

        double consumed = (current.ProcessCpu - previous.ProcessCpu).TotalSeconds;
        // Worked example: 4.8 s of CPU over 30 s on 2 cores is 100*4.8/(30*2) = 8%, just enough to
        // pass the threshold.
        double percent = 100.0 * consumed / (wallSeconds * processorCount);
        if (percent < HotPercentOfMachine)
        {
            return null;
        }

        // A nonzero argument lets tests name the UI thread without calling Start.
        uint ui = uiThreadId != 0 ? uiThreadId : _uiThreadId;
        double uiThreadSeconds = 0;
        var busiest = (Id: 0u, Seconds: 0.0);
        foreach ((uint id, TimeSpan time) in current.ThreadCpu)
        {
            // A thread missing from the previous sample started during the window, so all of its
            // time counts.
            TimeSpan spentThen = previous.ThreadCpu.TryGetValue(id, out TimeSpan then) ? then : TimeSpan.Zero;
            double spent = (time - spentThen).TotalSeconds;
            // Threads whose counters did not advance, or went backwards, are ignored.
            if (spent <= 0)
            {
                continue;
            }
            if (id == ui)
            {
                uiThreadSeconds = spent;
            }
            else if (spent > busiest.Seconds)
            {
                busiest = (id, spent);
            }
        }

        string? state = current.ThreadState is not null && current.ThreadState.TryGetValue(busiest.Id, out string? s)
            ? $", {s}"
            : "";
        // A tie, including both at zero, is attributed to the UI thread.
        string where = uiThreadSeconds >= busiest.Seconds
            ? FormattableString.Invariant($"the UI thread ({PercentOfMachine(uiThreadSeconds):F1}%) -- a dispatcher flood, a render loop or an animation")
            : FormattableString.Invariant($"background thread {busiest.Id}{state} ({PercentOfMachine(busiest.Seconds):F1}%) -- a loop that never ended");

        int gc0 = current.Gen0 - previous.Gen0, gc1 = current.Gen1 - previous.Gen1, gc2 = current.Gen2 - previous.Gen2;
        long ops = current.DispatcherOps - previous.DispatcherOps;
        long poolWork = current.PoolWorkItems - previous.PoolWorkItems;
        string verdict = uiThreadSeconds >= busiest.Seconds
            ? ""
            : poolWork > 0
                ? FormattableString.Invariant($" {poolWork} pool work item(s) completed while idle, so it is MANAGED work being queued in a loop.")
                : " No pool work items completed, so it is native or runtime work rather than this app's own tasks.";
        return
            FormattableString.Invariant($"This app used {percent:F1}% CPU for {wallSeconds:F0}s with nothing running. ") +
            FormattableString.Invariant($"Most of it is {where}.{verdict} ") +
            FormattableString.Invariant($"GC {gc0}/{gc1}/{gc2}, {ops} dispatcher op(s), {current.ThreadCpu.Count} thread(s). ") +
            "Please send this line with your report -- it is the whole diagnosis.";
    }

    /// <param name="ThreadState">What each visible thread is doing -- ready-to-run or waiting is the part a balance does not say.</param>
    internal sealed record Sample(
        DateTime Utc,
        TimeSpan ProcessCpu,
        int Gen0,
        int Gen1,
        int Gen2,
        long DispatcherOps,
        IReadOnlyDictionary<uint, TimeSpan> ThreadCpu,
        long PoolWorkItems = 0,
        IReadOnlyDictionary<uint, string>? ThreadState = null);
}
