using System.IO;
using Pelleno.CodeIntelligence.EngineProtocol.Views;
using Pelleno.CodeIntelligence.Gui.Engine;

namespace Pelleno.CodeIntelligence.Gui;

/// <summary>
/// The storage settings the GUI edits: where the engine keeps its data and where it puts its temporary files.
/// </summary>
public static class StorageOptions
{
    /// <summary>
    /// Re-applies whatever the saved settings file says now to further engine starts.
    /// </summary>
    public static void Apply(string? settingsFile = null) =>
        EngineApi.Storage.Apply(settingsFile);

    /// <summary>
    /// Why `path` cannot be used as the `what` folder, or null when it can. Blank means "back to the default" and is always
    /// accepted; anything else must be a full path without characters a path cannot hold.
    /// </summary>
    public static string? Validate(string? path, string what)
    {
        string? normalised = Normalise(path);
        if (normalised is null)
        {
            return null;
        }
        // Checked before IsPathFullyQualified so the message names the bad characters rather than
        // a relative path.
        if (normalised.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return $"The {what} '{normalised}' contains characters a path cannot hold.";
        }
        if (!Path.IsPathFullyQualified(normalised))
        {
            return $"The {what} must be a full path, such as D:\\cci; '{normalised}' is not. Leave it empty for the default.";
        }
        return null;
    }

    /// <summary>Whether a field was changed at all, regardless of validity -- blank means "back to the default" either way.</summary>
    public static bool WouldChange(string? root, string? temp, string? settingsFile = null)
    {
        UserSettingsView current = EngineApi.Settings.Load(settingsFile);
        // Stored values are already normalised and comparison ignores case, so "D:\X " against
        // "d:\x" is no change.
        return !string.Equals(current.StorageRoot, Normalise(root), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(current.StorageTemp, Normalise(temp), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Persists the two fields (blank = back to the default) and re-applies them to further engine starts. Returns whether
    /// anything actually changed.
    /// </summary>
    public static bool Save(string? root, string? temp, string? settingsFile = null)
    {
        UserSettingsView current = EngineApi.Settings.Load(settingsFile);
        UserSettingsView updated = current with { StorageRoot = Normalise(root), StorageTemp = Normalise(temp) };
        // Save writes and re-applies even when nothing changed; the return value only reports
        // whether it did.
        bool changed = !string.Equals(current.StorageRoot, updated.StorageRoot, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(current.StorageTemp, updated.StorageTemp, StringComparison.OrdinalIgnoreCase);
        EngineApi.Settings.Save(updated, settingsFile);
        Apply(settingsFile);
        return changed;
    }

    /// <summary>
    /// What `root` and `temp` would resolve to given `variables`, as the engine resolves them -- something the GUI can show
    /// next to the raw value before the engine is (re)started.
    /// </summary>
    public static (string? Root, string? Temp) DescribeEffective(string? root, string? temp, Dictionary<string, string>? variables = null)
    {
        StorageEffectiveView view = EngineApi.Storage.DescribeEffective(root, temp, variables, null);
        return (view.Root, view.Temp);
    }

    /// <summary>
    /// Blank or whitespace becomes null, meaning "default". Anything else is trimmed but otherwise
    /// kept as typed.
    /// </summary>
    private static string? Normalise(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : path.Trim();
}
