namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// A context condition of Category indirect: a visibility/enabled assignment
/// in a registered overlay page/table extension gated by an unresolved
/// if/case. The consumer plausibility-matches the Condition's identifiers
/// and member receivers (Region, ShippingAdvice) against its symptom TSV
/// and, on a match, runs Render witness-group with the AppId named in the
/// guard's app identity and the nearest enclosing procedure in
/// <see cref="CallerFunction" /> as the caller function.
/// </summary>
public sealed record SetupFieldUseGuardView(
    string AppName,
    string ObjectKind,
    int ObjectId,
    string ObjectName,
    string CallerFunction,
    int ConditionLine,
    string Condition);
