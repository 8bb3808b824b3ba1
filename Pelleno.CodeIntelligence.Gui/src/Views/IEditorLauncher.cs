namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>Opens a source file at a line in the user's editor.</summary>
public interface IEditorLauncher
{
    void Open(string absolutePath, int line);
}
