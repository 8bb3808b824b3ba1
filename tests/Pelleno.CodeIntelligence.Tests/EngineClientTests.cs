/*
 * Tests EngineHostClient against a host that the test plays in-process, with no child process.
 * ScriptedTransport joins two anonymous pipes. What the client writes goes to a background loop
 * that records each frame in Received and passes it to the test's answer function. That function
 * replies through the other pipe, which the client reads. End stands in for a crash: it sets the
 * exit code and closes the host's stdout. The tests cover refusing a mismatched hello, the order
 * of events and result, replaying the project on a new host after the old one dies, and cancel
 * frames.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Pelleno.CodeIntelligence.EngineProtocol;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Tests;

/// <summary>Reports on the caller's thread, so a test sees each report as it is made.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Progress&lt;T&gt; posts its reports through the captured context. This runs the callback
    /// inline, so reports arrive in the order the client makes them.
    /// </summary>
    public void Report(T value) => report(value);
}

/// <summary>A host played by the test: it reads the client's frames and answers as the test says.</summary>
internal sealed class ScriptedTransport : IEngineTransport
{
    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;
    // What the client writes, the host reads; what the host writes, the client reads.
    private readonly AnonymousPipeServerStream _toHost = new(PipeDirection.Out);
    private readonly AnonymousPipeServerStream _hostOut = new(PipeDirection.Out);
    private readonly NdjsonWriter _writer;
    private readonly TaskCompletionSource<int> _exited = new();

    public ScriptedTransport(Func<GuiMessage, ScriptedTransport, Task> answer)
    {
        // This stream is the read end of _hostOut. Disposing _hostOut in End makes the client's
        // reads reach end of stream.
        FromHost = new AnonymousPipeClientStream(PipeDirection.In, _hostOut.ClientSafePipeHandle);
        _writer = new NdjsonWriter(_hostOut);
        var reader = new NdjsonReader(new AnonymousPipeClientStream(PipeDirection.In, _toHost.ClientSafePipeHandle));
        // Each answer is awaited before the next frame is read, so replies go out in the order the
        // frames came. The loop ends when the client's side of _toHost closes and the read gives
        // null.
        _ = Task.Run(async () =>
        {
            while (await reader.ReadAsync(Json.GuiMessage) is { } message)
            {
                Received.Enqueue(message);
                await answer(message, this);
            }
        });
    }

    public Stream ToHost => _toHost;
    public Stream FromHost { get; }
    public Task<int> Exited => _exited.Task;
    /// <summary>
    /// This fixed text lets a test check that the crash message carries the host's stderr tail.
    /// </summary>
    public string StderrTail => "it broke";
    public ConcurrentQueue<GuiMessage> Received { get; } = new();

    /// <summary>
    /// The defaults are the client's own protocol and assembly version, so the handshake passes
    /// unless a test overrides one of them.
    /// </summary>
    public static HelloResult Hello(int protocol = EngineProtocol.EngineProtocol.Version, string? version = null) =>
        new(protocol, version ?? typeof(EngineHostClient).Assembly.GetName().Version!.ToString(), "", "", "");

    public Task Send(HostMessage message) => _writer.WriteAsync(message, Json.HostMessage);

    /// <summary>Answers hello as the client expects and every other call with no payload.</summary>
    public Task Answer(GuiMessage call) => Send(new HostMessage("result", call.Id, Payload: call.Op == "hello"
        ? JsonSerializer.SerializeToElement(Hello(), Json.HelloResult) : null));

    /// <summary>The host dies: its stdout ends and it exits with this code.</summary>
    public void End(int code)
    {
        // The exit code is set before stdout closes, so it is already known when the client's read
        // ends.
        _exited.TrySetResult(code);
        _hostOut.Dispose();
    }

    public void Dispose()
    {
        // This ends the host with code 0, then closes the client's write pipe, which stops the
        // reading loop.
        End(0);
        _toHost.Dispose();
    }
}

public class EngineClientTests
{
    private static readonly EngineProtocolJsonContext Json = EngineProtocolJsonContext.Default;

    [Theory]
    [InlineData(2, null)]
    [InlineData(1, "9.9.9.9")]
    public void A_host_of_another_protocol_or_version_is_refused(int protocol, string? version)
    {
        // Every frame, hello included, gets a hello result built from the theory's protocol and
        // version. Start is expected to refuse that host.
        using var client = new EngineHostClient(() => new ScriptedTransport((m, t) => t.Send(new HostMessage("result", m.Id,
            Payload: JsonSerializer.SerializeToElement(ScriptedTransport.Hello(protocol, version), Json.HelloResult)))));
        Assert.Throws<EngineHostUnavailableException>(client.Start);
    }

    [Fact]
    public async Task Events_reach_the_sink_before_the_result()
    {
        using var client = new EngineHostClient(() => new ScriptedTransport(async (m, t) =>
        {
            if (m.Op == EngineOps.ProjectForget.Name)
                foreach (var text in new[] { "one", "two" })
                    await t.Send(new HostMessage("event", m.Id, "report", text));
            await t.Answer(m);
        }));
        var seen = new List<string?>();
        // The slow sink gives a result that overtook the events the chance to show.
        await client.CallAsync(EngineOps.ProjectForget, new ForgetArgs([]),
            new SyncProgress<EngineEvent>(e => { Thread.Sleep(50); seen.Add(e.Text); }));
        Assert.Equal(["one", "two"], seen);
    }

    [Fact]
    public async Task A_dead_host_fails_its_calls_and_the_next_host_first_replays_the_project()
    {
        var hosts = new List<ScriptedTransport>();
        using var client = new EngineHostClient(() =>
        {
            var host = new ScriptedTransport((m, t) =>
            {
                // Only the first host dies, with exit code 3, when it gets paths.outputRoot. Every
                // later host answers normally.
                if (m.Op == EngineOps.PathsOutputRoot.Name && hosts.Count == 1) { t.End(3); return Task.CompletedTask; }
                return t.Answer(m);
            });
            hosts.Add(host);
            return host;
        });

        await client.CallAsync(EngineOps.ProjectSelect, new ProjectSelectArgs("/p"));
        var gone = await Assert.ThrowsAsync<EngineHostException>(() => client.CallAsync(EngineOps.PathsOutputRoot, new EmptyArgs()));
        // The expected message joins the exit code and StderrTail.
        Assert.Equal("The Pelleno engine stopped unexpectedly (exit code 3). it broke", gone.Message);

        // This call is expected to start a second host.
        await client.CallAsync(EngineOps.PathsOutputRoot, new EmptyArgs());
        Assert.Equal(2, hosts.Count);
        // The new host's frames are expected in this order: the handshake, then the replayed
        // project.select, then the call itself.
        Assert.Equal(["hello", "project.select", "paths.outputRoot"], hosts[1].Received.Select(m => m.Op));
        Assert.Equal("/p", hosts[1].Received.ElementAt(1).Args!.Value.Deserialize(Json.ProjectSelectArgs)!.ProjectRoot);
    }

    [Fact]
    public async Task Cancelling_sends_a_cancel_frame_and_throws()
    {
        var started = new TaskCompletionSource<int>();
        ScriptedTransport? host = null;
        using var client = new EngineHostClient(() => host = new ScriptedTransport((m, t) =>
        {
            if (m.Op == "hello") return t.Answer(m);
            if (m.Kind == "cancel")
                return t.Send(new HostMessage("error", m.Id, Error: new HostError("canceled", "System.OperationCanceledException", "stopped")));
            // This records the id of the real call, so the test cancels only after the call has
            // reached the host.
            started.TrySetResult(m.Id);
            return Task.CompletedTask;
        }));
        using var cts = new CancellationTokenSource();

        var call = client.CallAsync(EngineOps.CachesDescribe, new EmptyArgs(), ct: cts.Token);
        var id = await started.Task;
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => call);
        // The cancel frame must carry the cancelled call's own id.
        Assert.Contains(host!.Received, m => m.Kind == "cancel" && m.Id == id);
    }
}
