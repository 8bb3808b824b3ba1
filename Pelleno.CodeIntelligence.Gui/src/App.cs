using System.IO;
using System.Diagnostics;
using System.Windows;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>WPF application entry point for the Pelleno Code Intelligence desktop shell.</summary>
/// <remarks>
/// <para>
/// This class also owns the user-facing failure path. Faults from the <c>Dispatcher</c>, the application domain and unobserved tasks all
/// end up in <see cref="Report"/>, which shows them to the user and writes the detail to a local crash file.
/// </para>
/// <para>
/// With arguments present, the executable serves as a thin launcher for the engine child in headless mode and exits with the child's
/// exit code.
/// </para>
/// </remarks>
public class App : System.Windows.Application
{
    /// <summary>Sentinel telling the operating system to reuse its parent's console instead of creating a new one.</summary>
    private const int AttachParentProcess = -1;
    /// <summary>Exit code for a headless run that could not even start the engine child.</summary>
    private const int EnvironmentExitCode = 2;

    /// <summary>Reentrancy guard so a fault raised while showing a failure dialog cannot start a second one.</summary>
    private static bool _reporting;

    /// <summary>Reuses the parent console so headless output is visible from a CI shell.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>Falls back to a fresh console when the parent's console cannot be attached.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking the exception handled keeps the dispatcher, and so the window, running after the
        // dialog closes.
        DispatcherUnhandledException += (_, args) => { Report("Something went wrong", args.Exception); args.Handled = true; };
        // ExceptionObject need not be an Exception, so this can pass null; Report then falls back
        // to placeholder text. The runtime still ends the process after this handler returns.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Report("Something went wrong in the background", args.ExceptionObject as Exception);
        // SetObserved marks the faulted task's exception as seen, so the runtime takes no further
        // action on it.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => { Report("A background operation failed", args.Exception); args.SetObserved(); };

        // Any argument at all selects headless mode, and no window is ever created.
        if (e.Args.Length > 0)
        {
            int exitCode = RunHeadless(e.Args);
            Shutdown(exitCode);
            return;
        }

        try
        {
            // A failure from the engine client, the storage options or the window constructor
            // lands in the catch below.
            EngineHostClient.Shared.Start();
            StorageOptions.Apply(null);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            Report("Pelleno could not start", ex);
            Shutdown(1); // the window never showed; the process must still go
        }
    }

    /// <summary>
    /// Shows one failure to the user in terms of the work they asked for, and records the detail far enough not to be lost. Without this a
    /// crash is invisible: the process has no window to speak of and nothing is written anywhere the user would look.
    /// </summary>
    /// <remarks>
    /// The friendly line is what the user sees; the full exception is written to the local log folder and summarised alongside it. A
    /// reentrancy guard keeps a fault raised while this dialog is up from opening a second one over the first.
    /// </remarks>
    private static void Report(string headline, Exception? ex)
    {
        // A fault raised while the dialog below is up returns here and is dropped, not queued.
        if (_reporting) return;
        _reporting = true;
        try
        {
            // A null exception only reaches here from the domain handler, so both texts need
            // fallbacks.
            string detail = ex?.ToString() ?? "(no exception detail available)";
            string cause = ex?.Message ?? "Unknown error";
            AppLog.Error($"{headline}: {cause}");

            // Persist the detail somewhere a user can find again, in the shell's own diagnostics folder.
            string? logPath = TryWriteCrashLog(headline, detail);

            // The log path is offered only when the crash file was written, so the dialog never
            // points at a file that does not exist.
            MessageBox.Show(
                logPath == null
                    ? $"{headline}.\n\n{cause}"
                    : $"{headline}.\n\n{cause}\n\nDetails were written to:\n{logPath}",
                "Pelleno Code Intelligence", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch
        {
            // The reporter itself has nowhere left to report to.
        }
        finally
        {
            // Cleared in finally so that a later, separate failure can still be reported even if
            // this one threw.
            _reporting = false;
        }
    }

    /// <summary>Writes a timestamped crash file into the user's local application data, or returns null when even that fails.</summary>
    private static string? TryWriteCrashLog(string headline, string detail)
    {
        // The name takes the form crash-yyyyMMdd-HHmmss-fff.log inside DiagnosticFiles.Directory.
        return DiagnosticFiles.TryWrite("crash", $"{headline}{Environment.NewLine}{detail}");
    }

    /// <summary>Runs the headless engine child and propagates its protocol exit code.</summary>
    /// <remarks>
    /// Attaches to (or allocates) a console so the child's output is visible, resolves and version-checks the engine child through
    /// <c>EngineHostLocator</c>, then forwards all arguments after <c>--headless</c>.
    /// </remarks>
    private static int RunHeadless(string[] args)
    {
        // Attaching fails when there is no parent console to reuse, and then a new console is
        // allocated.
        if (!AttachConsole(AttachParentProcess)) AllocConsole();
        // Console output is rebound to the attached console's handles. AutoFlush makes each line
        // appear at once, before the process blocks waiting on the child.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });

        string childPath;
        try
        {
            childPath = EngineHostLocator.Resolve();
            // An assembly without a version is compared as 0.0.0.0.
            Version current = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
            EngineHostLocator.VersionCheck(childPath, current);
        }
        catch (EngineHostUnavailableException e)
        {
            Console.Error.WriteLine(e.Message);
            // Exit code 2 means the engine child never ran.
            return EnvironmentExitCode;
        }

        // Without shell execution, the child shares this process's console.
        ProcessStartInfo startInfo = new(childPath) { UseShellExecute = false };
        // --headless always comes first and the user's arguments follow in order. ArgumentList
        // quotes each element, so values containing spaces survive.
        startInfo.ArgumentList.Add(EngineProtocol.EngineProtocol.HeadlessArg);
        foreach (string arg in args) startInfo.ArgumentList.Add(arg);
        try
        {
            using Process? child = Process.Start(startInfo);
            // Process.Start can return null without throwing.
            if (child is null)
            {
                Console.Error.WriteLine($"Pelleno could not start its engine component: {childPath}.");
                return EnvironmentExitCode;
            }
            // This blocks the startup thread until the child ends, and its exit code becomes this
            // process's exit code.
            child.WaitForExit();
            return child.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Console.Error.WriteLine($"Pelleno could not start its engine component: {childPath}. {ex.Message}");
            return EnvironmentExitCode;
        }
    }
}
