using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The engine-blessed diagnostics report — the clean doctor-shaped view of one app project, so a
/// plane never shapes the coordinator's report itself.
/// </summary>
/// <param name="GeneratedUtc">The report's generation time as a UTC stamp.</param>
/// <param name="Totals">The report-level counts.</param>
/// <param name="Apps">The per-app-project results.</param>
/// <param name="TotalsText">The coordinator's counts line text, passed through.</param>
/// <param name="PackageSource">The app-level package-source summary, or null when absent.</param>
public sealed record DiagnosticsReportView(
    string GeneratedUtc,
    DiagnosticsTotalsView Totals,
    IReadOnlyList<AppDiagnosticsView> Apps,
    string TotalsText,
    DiagnosticsPackageSourceView? PackageSource);
