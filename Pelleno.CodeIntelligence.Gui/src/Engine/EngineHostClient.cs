using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;

namespace Pelleno.CodeIntelligence.Gui.Engine;

// The only way the Gui talks to the Engine. It owns the packaged Engine Host executable — it
// starts it, shakes hands (and refuses it when its version is not the Gui's), pumps commands and
// their events across the NDJSON protocol, and marshals an engine exception back into the matching
// typed Gui exception. Concurrent commands are multiplexed by id. When the host dies mid-call every
// outstanding call fails and the host is started again on the next one; the project state the dead
// host held is restored by re-running the registered replay commands.
internal sealed class EngineHostClient : IDisposable
{
    // A synchronous call only waits this long before throwing, so a wedged engine can never hang
    // the UI thread.
    internal static readonly TimeSpan SyncTimeout = TimeSpan.FromSeconds(30);

    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;

    public static EngineHostClient Shared { get; } = new EngineHostClient(null);

    private readonly SemaphoreSlim _startGate = new(1, 1);
    private readonly object _replayLock = new();
    // Commands re-run whenever the engine is (re)started.
    // A later registration of the same op replaces the earlier one.
    private readonly Dictionary<string, (IEngineOp Op, JsonElement Args)> _replay = new(StringComparer.Ordinal);
    private Func<IEngineTransport>? _transportFactory;
    private Session? _session;

    // The longest the start-up handshake may take.
    internal TimeSpan HandshakeTimeout { get; set; } = TimeSpan.FromSeconds(120);

    // How long a replayed command may stay silent; every event it streams restarts the wait.
    internal TimeSpan ReplayIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);

    internal EngineHostClient(Func<IEngineTransport>? transportFactory = null)
        => _transportFactory = transportFactory ?? StartHostProcess;

    // Lets tests supply a different transport factory to the shared client.
    internal static void UseTransport(Func<IEngineTransport> factory) => Shared.SetTransport(factory);

    internal void SetTransport(Func<IEngineTransport> factory)
    {
        _transportFactory = factory;
        // The old session is disposed so the next call starts one on the new transport; its
        // outstanding calls fail as cancelled.
        _session?.Dispose();
        _session = null;
    }

    // The production transport factory: start the packaged, isolated Engine Host executable located
    // next to this Gui, after checking that the bits on disk are the version this Gui speaks.
    private static IEngineTransport StartHostProcess()
    {
        var path = EngineHostLocator.Resolve();
        EngineHostLocator.VersionCheck(path, AppVersion);
        return ProcessEngineTransport.Start(path);
    }

    // The Gui's product version, and the only version an Engine Host executable may be.
    private static Version AppVersion =>
        typeof(EngineHostClient).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    // ── Synchronous surface. UI thread. ─────────────────────────────────────────────────────────

    // Start the engine and shake hands (bounded), so the first real call — and the caller's
    // version-mismatch branch — never pays for process start-up.
    public void Start() => WaitFor(EnsureSessionAsync());

    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }

    // ── Asynchronous surface. Any thread. ───────────────────────────────────────────────────────

    // One command, its events, and its completion. Throws the exception the engine runtime threw
    // (rehydrated into the Gui's own type) or an EngineHostException when the Engine Host cannot be
    // reached. Cancelling ends the wait and asks the engine to stop the work.
    public async Task<TResult> CallAsync<TArgs, TResult>(
        EngineOp<TArgs, TResult> op, TArgs args,
        IProgress<EngineEvent>? events = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var argsElement = JsonSerializer.SerializeToElement(args!, op.ArgsInfo);

        // Remember the command before making it, so that a command which dies with a host it
        // disturbed is still replayed when the engine is started again.
        if (op.ReplayOnRestart)
            lock (_replayLock) _replay[op.Name] = (op, argsElement);

        JsonElement? result;
        // Outside the try: a failed start surfaces as an EngineHostException even when the token
        // is also cancelled.
        var session = await EnsureSessionAsync().ConfigureAwait(false);
        try
        {
            result = await session.CallAsync(op.Name, argsElement, events, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (ct.IsCancellationRequested)
        {
            // The Gui asked, so its exception: callers distinguish their cancellation from a
            // dead host without inspecting the message.
            throw new OperationCanceledException(e.Message, e, ct);
        }
        // A result message with no payload yields default(TResult).
        return result is { } payload ? payload.Deserialize(op.ResultInfo)! : default!;
    }

    public TResult Call<TArgs, TResult>(EngineOp<TArgs, TResult> op, TArgs args)
        => WaitFor(CallAsync(op, args));

    public void ForgetReplay(IEngineOp op)
    {
        lock (_replayLock) _replay.Remove(op.Name);
    }

    // Bounded wait, rethrowing the underlying exception (so a rehydrated engine exception
    // surfaces unchanged rather than wrapped in an AggregateException).
    private static T WaitFor<T>(Task<T> task)
    {
        var completed = true;
        try
        {
            // Wait can return false while the task keeps running; the abandoned call still
            // completes or faults in the background.
            completed = task.Wait(SyncTimeout);
        }
        catch (AggregateException)
        {
            // task faulted — GetAwaiter().GetResult() below rethrows the inner exception unwrapped
        }
        if (!completed)
            throw new EngineHostException(
                $"The Pelleno engine did not answer within {(int)SyncTimeout.TotalSeconds} seconds.");
        return task.GetAwaiter().GetResult();
    }

    // ── Sessions. ───────────────────────────────────────────────────────────────────────────────

    private async Task<Session> EnsureSessionAsync()
    {
        var existing = _session;
        if (existing is { IsAlive: true })
            return existing;

        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Someone else may have started it while we waited.
            var again = _session;
            if (again is { IsAlive: true })
                return again;

            // Dispose the dead session before replacing it, so its transport and process are
            // released.
            _session?.Dispose();
            _session = null;

            // A new Session owns the transport from construction on, so it is disposed even when
            // its handshake — or the replay of what the project had open — fails.
            var session = new Session(_transportFactory!());
            try
            {
                // The handshake runs before replay, so replayed commands only ever reach a host
                // whose protocol and version match.
                await HelloAsync(session, HandshakeTimeout).ConfigureAwait(false);
                await ReplayAsync(session, ReplayIdleTimeout).ConfigureAwait(false);
            }
            catch
            {
                session.Dispose();
                throw;
            }
            // Published only after handshake and replay succeed, so other callers never see a
            // half-initialised engine.
            _session = session;
            return session;
        }
        finally
        {
            _startGate.Release();
        }
    }

    private static async Task HelloAsync(Session session, TimeSpan timeout)
    {
        var hello = new HelloArgs(
            EngineProtocol.EngineProtocol.Version,
            AppVersion.ToString(),
            CultureInfo.CurrentCulture.Name,
            CultureInfo.CurrentUICulture.Name);

        HelloResult? result;
        try
        {
            var payload = await AnswerWithin(
                session.CallAsync(EngineOps.Hello.Name, JsonSerializer.SerializeToElement(hello, EngineOps.Hello.ArgsInfo), null, default),
                timeout, null).ConfigureAwait(false);
            // A null payload leaves result null, which the protocol check below rejects.
            result = payload?.Deserialize(EngineOps.Hello.ResultInfo);
        }
        catch (NoAnswerException)
        {
            throw new EngineHostUnavailableException(
                $"The Pelleno engine did not answer its hello (the start-up handshake) within {(int)timeout.TotalSeconds} seconds.");
        }
        catch (EngineHostException e)
        {
            throw new EngineHostUnavailableException(e.Message);
        }
        catch (Exception e) when (e is InvalidOperationException or JsonException)
        {
            // A malformed hello answer, or one whose shape is not a hello result.
            throw new EngineHostUnavailableException($"{e.Message} Reinstall Pelleno Code Intelligence.");
        }
        // EngineProtocol.Version is the only protocol this client speaks; a missing answer is treated
        // as a mismatch too.
        if (result is null || result.ProtocolVersion != EngineProtocol.EngineProtocol.Version)
            throw new EngineHostUnavailableException(
                $"Pelleno's engine component speaks protocol {result?.ProtocolVersion}, but this application speaks {EngineProtocol.EngineProtocol.Version}. Reinstall Pelleno Code Intelligence.");
        if (result.ProductVersion != hello.ProductVersion)
            throw new EngineHostUnavailableException(
                $"Pelleno's engine component is version {result.ProductVersion}, but this application is version {hello.ProductVersion}. Reinstall Pelleno Code Intelligence.");
    }

    private async Task ReplayAsync(Session session, TimeSpan timeout)
    {
        (IEngineOp Op, JsonElement Args)[] commands;
        // Snapshot under the lock so a registration or ForgetReplay during a long replay cannot
        // change the collection being enumerated.
        lock (_replayLock) commands = _replay.Values.ToArray();

        foreach (var (op, args) in commands)
        {
            var sink = new ActivitySink();
            try
            {
                // A replayed command that throws an engine error is not caught here; it fails the
                // whole start, and the session is disposed.
                _ = await AnswerWithin(session.CallAsync(op.Name, args, sink, default), timeout, sink).ConfigureAwait(false);
            }
            catch (NoAnswerException)
            {
                throw new EngineHostUnavailableException(
                    $"The Pelleno engine was silent for {(int)timeout.TotalSeconds} seconds during the replay of '{op.Name}' (restoring project state after a restart).");
            }
        }
    }

    // An answer, or a reason to stop waiting. A call that is still streaming events is busy, not
    // hung: when an idle sink is supplied, the limit is extended by every event it has received,
    // so it fires only after the given time of silence.
    private static async Task<T> AnswerWithin<T>(Task<T> call, TimeSpan limit, ActivitySink? idle)
    {
        while (true)
        {
            // With no sink this is the start time, not an idle mark; the next line then resets the
            // budget to the full limit on every pass.
            var idleUntil = idle?.Last ?? Environment.TickCount64;
            var remaining = limit - TimeSpan.FromMilliseconds(Environment.TickCount64 - idleUntil);
            if (idle == null) remaining = limit;
            // A listener that fell behind still gets one more tiny wait instead of a zero or
            // negative delay, which Task.Delay would reject or treat as infinite.
            if (remaining <= TimeSpan.Zero) remaining = TimeSpan.FromMilliseconds(1);
            var winner = await Task.WhenAny(call, Task.Delay(remaining)).ConfigureAwait(false);
            if (winner != call)
            {
                // Activity that arrived after the timer fired keeps the call alive.
                if (idle is not null && Environment.TickCount64 - idle.Last < (long)limit.TotalMilliseconds)
                    continue;
                // Retire a late fault too, so it is not an unobserved task exception.
                call.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw new NoAnswerException();
            }
            return await call.ConfigureAwait(false);
        }
    }

    private sealed class NoAnswerException : Exception;

    // Records when the last engine event arrived, as evidence the call is alive.
    private sealed class ActivitySink : IProgress<EngineEvent>
    {
        private long _last = Environment.TickCount64;
        public long Last => Interlocked.Read(ref _last);
        public void Report(EngineEvent value) => Interlocked.Exchange(ref _last, Environment.TickCount64);
    }

    // ── One engine. ─────────────────────────────────────────────────────────────────────────────

    // A live conversation with one engine: its transport, the reader thread, and the commands
    // still waiting on it.
    private sealed class Session : IDisposable
    {
        private readonly IEngineTransport _transport;
        private readonly NdjsonWriter _writer;
        private readonly NdjsonReader _reader;
        private readonly ConcurrentDictionary<int, PendingCall> _pending = new();
        private int _nextId;
        private volatile bool _dead;
        private volatile bool _disposed;       // set when the session is shut down deliberately

        public Session(IEngineTransport transport)
        {
            _transport = transport;
            _writer = new NdjsonWriter(transport.ToHost);
            _reader = new NdjsonReader(transport.FromHost);
            // Background thread, so a reader blocked on the pipe never keeps the process alive at
            // exit.
            new Thread(ReadLoop) { IsBackground = true, Name = "Pelleno engine reader" }.Start();
        }

        public bool IsAlive => !_dead;

        // Send one call and wait for its answer. The cancellation token is registered for the
        // whole wait, and the registration is disposed when the wait ends.
        public async Task<JsonElement?> CallAsync(string op, JsonElement args, IProgress<EngineEvent>? events, CancellationToken ct)
        {
            if (_dead)
                throw Stopped();
            var id = Interlocked.Increment(ref _nextId);
            var pending = new PendingCall(events);
            _pending[id] = pending;

            // Second check after registering: if the reader declared the host dead between the
            // first check and the insert, OnHostGone may already have swept _pending, and this
            // call would otherwise wait forever.
            if (_dead)
            {
                _pending.TryRemove(id, out _);
                throw Stopped();
            }
            try
            {
                // The write is not cancellable, so a half-written line can never corrupt the
                // stream for the other calls; the caller's token only takes effect once the
                // command is on the wire.
                await _writer.WriteAsync(
                    new GuiMessage(EngineProtocol.EngineProtocol.Kinds.Call, id, Op: op, Args: args),
                    Json.GuiMessage, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                _pending.TryRemove(id, out _);
                throw Stopped();
            }

            // Registered only after the call is sent, so the engine never sees a cancel for an id
            // it does not know yet.
            var registration = ct.Register(() => SendCancel(id));
            try
            {
                return await pending.Completion.ConfigureAwait(false);
            }
            finally
            {
                registration.Dispose();
            }
        }

        // Asks the engine to stop the command with this id. Fire and forget: the
        // command's outcome — the typed cancellation exception — arrives as an ordinary error
        // on this id; if it already finished this arrives too late to matter.
        private void SendCancel(int id)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _writer.WriteAsync(
                        new GuiMessage(EngineProtocol.EngineProtocol.Kinds.Cancel, id),
                        Json.GuiMessage).ConfigureAwait(false);
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException)
                {
                    // The host went first; the pending call is being failed as the reader notices.
                }
            });
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    // Blocking read on this dedicated thread; null means end of stream, an orderly
                    // close by the host.
                    var message = _reader.ReadAsync(Json.HostMessage).GetAwaiter().GetResult();
                    if (message is null)
                        break;
                    Dispatch(message);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or JsonException)
            {
                // The host is gone or malformed: crashed, was killed, exited with us, or spoke
                // garbage. Either way every outstanding call fails with what was reported, and
                // the next call starts the host again.
            }
            OnHostGone();
        }

        private void Dispatch(HostMessage message)
        {
            // Looking up without removing lets any number of events precede the one result or
            // error that removes the entry.
            if (!_pending.TryGetValue(message.Id, out var pending))
                return;            // a stray event after its call ended, or for a call that died
            switch (message.Kind)
            {
                case EngineProtocol.EngineProtocol.Kinds.Event:
                    // A missing channel becomes an empty string, so sinks never see a null
                    // channel.
                    pending.Enqueue(new EngineEvent(message.Channel ?? "", message.Text, message.Payload));
                    break;
                case EngineProtocol.EngineProtocol.Kinds.Result:
                    _pending.TryRemove(message.Id, out _);
                    pending.Succeed(message.Payload);
                    break;
                case EngineProtocol.EngineProtocol.Kinds.Error:
                    _pending.TryRemove(message.Id, out _);
                    pending.Fail(message.Error is { } e ? EngineExceptions.Rehydrate(e)
                        : new EngineHostException("The Pelleno engine reported an error without details."));
                    break;
                // Unknown kinds are ignored: a newer host must not crash this client.
            }
        }

        // Every command outstanding on this session fails with the same explanation; the
        // orderly "host stopped" — Dispose was called deliberately — is a cancellation, not
        // an error to report.
        private void OnHostGone()
        {
            // Set before failing the pending calls, so a new CallAsync either fails fast on _dead
            // or is swept by the loop below.
            _dead = true;
            // Dispose sets _disposed before closing the transport, so the reader sees a deliberate
            // shutdown here and reports a cancellation rather than a crash.
            var stopped = _disposed ? new OperationCanceledException("The Pelleno engine was shut down.") : Stopped();
            // TryRemove per key means a call that a result or error has just claimed is never
            // completed twice.
            foreach (var id in _pending.Keys)
                if (_pending.TryRemove(id, out var pending))
                    pending.Fail(stopped);
        }

        private Exception Stopped()
        {
            string code;
            // Waits up to 5 s for the exit code, because the pipe can break before the process has
            // finished exiting.
            try { code = _transport.Exited.Wait(TimeSpan.FromSeconds(5)) ? _transport.Exited.Result.ToString(CultureInfo.InvariantCulture) : "unknown"; }
            catch (Exception e) when (e is AggregateException or ObjectDisposedException) { code = "unknown"; }
            var stderr = _transport.StderrTail;
            var message = $"The Pelleno engine stopped unexpectedly (exit code {code}).";
            return new EngineHostException(stderr.Length == 0 ? message : message + " " + stderr);
        }

        public void Dispose()
        {
            _disposed = true;
            _dead = true;
            _transport.Dispose();
        }
    }

    // A command this client wants back. Its events are delivered in order by their own pump
    // and drained before the call completes, so they cannot race its answer.
    private sealed class PendingCall
    {
        private readonly TaskCompletionSource<JsonElement?> _result =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Channel<EngineEvent>? _events;
        private readonly Task _pump = Task.CompletedTask;

        public PendingCall(IProgress<EngineEvent>? sink)
        {
            if (sink is null)
                return;
            // Single reader and writer hold: only the pump reads, and only the reader thread
            // writes.
            _events = Channel.CreateUnbounded<EngineEvent>(new UnboundedChannelOptions
            {
                SingleReader = true, SingleWriter = true,
            });
            _pump = Task.Run(async () =>
            {
                await foreach (var e in _events.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    try { sink.Report(e); }
                    catch
                    {
                        // A throwing sink must stop neither the other events nor the command.
                    }
                }
            });
        }

        public Task<JsonElement?> Completion => _result.Task;

        /// <summary>
        /// TryWrite on an unbounded channel only fails after completion, so an event that arrives
        /// after the answer is dropped.
        /// </summary>
        public void Enqueue(EngineEvent e) => _events?.Writer.TryWrite(e);

        public void Succeed(JsonElement? payload) => Finish(() => _result.TrySetResult(payload));

        public void Fail(Exception exception) => Finish(() => _result.TrySetException(exception));

        private void Finish(Action complete)
        {
            if (_events is null)
            {
                complete();
                return;
            }
            _events.Writer.TryComplete();
            // Events read by the same reader are reported before the answer: _result is
            // completed once the pump has run out.
            _ = _pump.ContinueWith(_ => complete(), TaskScheduler.Default);
        }
    }
}
