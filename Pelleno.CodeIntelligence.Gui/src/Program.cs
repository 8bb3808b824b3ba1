namespace Pelleno.CodeIntelligence.Gui;

/// <summary>The process entry point: the WPF application on a single-threaded apartment.</summary>
public static class Program
{
    [STAThread]
    public static int Main() => new App().Run();
}
