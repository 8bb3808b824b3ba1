using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// One Setup field row with witness-backed uses. A field that no walked
/// overlay filters or reads has no uses (a Type 1 visibility hole);
/// a field that only reads/writes `Field.Enabled` is a weak use.
/// `DeclaredInApp` is set exactly when `State` is <c>declared_not_visible</c>:
/// the app whose table declares the field but whose Setup page visibility
/// still hides it.
/// </summary>
public sealed record SetupFieldUseRowView(
    int? FieldNo,
    string FieldName,
    string DeclaredInApp,
    string State,
    string WeakUse,
    IReadOnlyList<string> NotVisibleApps,
    string Note,
    int UsesTotal,
    IReadOnlyList<SetupFieldUseLocationView> Uses,
    IReadOnlyList<SetupFieldUseGuardView>? Guards = null,
    string? GuardsAdvice = null);
