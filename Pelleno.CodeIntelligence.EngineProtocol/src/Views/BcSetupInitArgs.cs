namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>Wire arguments for GUI BC setup initialization.</summary>
public sealed record BcSetupInitArgs(
    string ExportPath,
    string Version,
    string Country,
    string[] FeedUrls,
    string ProjectRoot,
    bool Force);

/// <summary>Result view model for GUI BC setup initialization.</summary>
public sealed record BcSetupInitView(
    string ExportFolder,
    string BcSetupPath,
    string ConfigPath,
    string SummaryLine,
    string[] NoteLines,
    BcSetupErrorView? Error);

/// <summary>Formatted GUI lines for ready setup sweeps.</summary>
public sealed record StoredSetupSweepsView(
    IReadOnlyList<string> Lines);

/// <summary>Wire arguments for setup.field_use.</summary>
public sealed record SetupFieldUseArgs(
    string RegistersRoot,
    string ProjectRoot,
    string Table);

/// <summary>Shared field-use view model.</summary>
public sealed record SetupFieldUseView(
    string Status,
    string Message,
    string? Company,
    string? ExportDate,
    string? SweepId,
    IReadOnlyList<SetupTableChoiceView> Tables,
    int? TableId,
    string? TableName,
    IReadOnlyList<SetupFieldUseRowView> Fields,
    string? TableNote = null,
    string? EnvironmentType = null);

/// <summary>
/// One selectable table in a field-use view; FieldsTotal counts that table's fields, and TableId is
/// the value SetupFieldUseView.TableId holds once a table is chosen.
/// </summary>
public sealed record SetupTableChoiceView(
    int TableId,
    string TableName,
    int FieldsTotal);
