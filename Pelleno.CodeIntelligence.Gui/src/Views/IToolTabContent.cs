namespace Pelleno.CodeIntelligence.Gui.Views;

/// <summary>A tool view shown in a tab; the tab's progress bar follows its busy reports.</summary>
public interface IToolTabContent
{
    event Action<bool>? BusyChanged;
}
