using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Pelleno.CodeIntelligence.Gui.Engine;

/// <summary>The pipes to one engine host, and how it ended.</summary>
internal interface IEngineTransport : IDisposable
{
    /// <summary>What the client writes: the host's stdin.</summary>
    Stream ToHost { get; }

    /// <summary>What the client reads: the host's stdout.</summary>
    Stream FromHost { get; }

    /// <summary>Completes with the host's exit code.</summary>
    Task<int> Exited { get; }

    /// <summary>The end of what the host wrote to stderr; "" when nothing.</summary>
    string StderrTail { get; }
}

/// <summary>The engine host as a child process: stdin and stdout carry the protocol, stderr is kept for the crash message.</summary>
internal sealed class ProcessEngineTransport : IEngineTransport
{
    // Enough of stderr to explain a crash without holding all that a chatty host writes.
    private const int TailChars = 4000;

    private readonly Process _process;
    private readonly StringBuilder _stderr = new();
    private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ProcessEngineTransport(Process process) => _process = process;

    public Stream ToHost => _process.StandardInput.BaseStream;
    public Stream FromHost => _process.StandardOutput.BaseStream;
    public Task<int> Exited => _exited.Task;

    public string StderrTail
    {
        get { lock (_stderr) return _stderr.ToString().Trim(); }
    }

    /// <summary>Starts the host at <paramref name="path"/> in engine-host mode, with no window.</summary>
    public static ProcessEngineTransport Start(string path)
    {
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(EngineProtocol.EngineProtocol.EngineHostArg);
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        var transport = new ProcessEngineTransport(process);
        process.ErrorDataReceived += (_, e) => transport.AppendStderr(e.Data);
        process.Exited += (_, _) =>
        {
            // Dispose may have released the process first; its code is then unknown.
            try { transport._exited.TrySetResult(process.ExitCode); }
            catch (InvalidOperationException) { transport._exited.TrySetCanceled(); }
        };
        try
        {
            process.Start();
        }
        catch (Win32Exception e)
        {
            process.Dispose();
            throw new EngineHostUnavailableException($"Pelleno could not start its engine component: {path}. {e.Message}");
        }
        process.BeginErrorReadLine();
        return transport;
    }

    private void AppendStderr(string? line)
    {
        // Null marks the end of the stream.
        if (line is null) return;
        lock (_stderr)
        {
            _stderr.AppendLine(line);
            // Only the newest characters are kept.
            if (_stderr.Length > TailChars) _stderr.Remove(0, _stderr.Length - TailChars);
        }
    }

    public void Dispose()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // It has already exited.
        }
        _process.Dispose();
    }
}
