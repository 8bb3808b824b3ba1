namespace Pelleno.CodeIntelligence.Gui;

/// <summary>
/// Where Ctrl+Tab lands, given which tab is current in the main window. Kept separate from
/// <c>MainWindow.CycleTab</c> so the arithmetic -- the part that could actually be wrong, with 0 tabs, 1 tab, a current
/// tab that has since gone, and a shift carrying the short way round -- can be called without a window, a dispatcher or any
/// WebView2 state.
/// </summary>
internal static class TabCycle
{
    /// <summary>
    /// The index of the tab `delta` steps from `current` among `count` tabs, wrapping at both ends; -1 when there is nothing
    /// to move to (no tabs, or only one). A `current` that does not name a tab -- `-1` when nothing is selected, or an index
    /// from before a tab closed -- is read as the first tab.
    /// </summary>
    public static int NextIndex(int current, int count, int delta)
    {
        // With 0 or 1 tabs there is nowhere to go, whatever delta is.
        if (count < 2)
        {
            return -1;
        }
        // Only negatives are clamped. An index at or past count wraps via the modulo instead, e.g.
        // current 5, count 3, delta 1 gives 0.
        int from = current < 0 ? 0 : current;
        // Example: from 0, delta -1, count 3 gives -1 % 3 = -1, then (-1 + 3) % 3 = 2, the last
        // tab.
        return ((from + delta) % count + count) % count;  // C#'s % keeps the dividend's sign, so shift before the second wrap
    }
}
