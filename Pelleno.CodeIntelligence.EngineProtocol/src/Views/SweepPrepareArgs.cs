using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The one typed form of the arguments of `sweep.prepare`.
/// </summary>
public sealed record SweepPrepareArgs(
    [property: JsonPropertyName("project_root")]         string? ProjectRoot,
    [property: JsonPropertyName("extracted_source_dir")] string? ExtractedSourceDir);

/// <summary>
/// One typed log line of the plan. Its level reaches the UI with the text, so
/// the receiver does not guess it.
/// </summary>
public sealed record SweepLogLineView(
    [property: JsonPropertyName("level")] string? Level,
    [property: JsonPropertyName("text")]  string? Text);

/// <summary>
/// The plan `sweep.prepare` returns.
/// </summary>
public sealed record SweepPlanView(
    [property: JsonPropertyName("bc_setup_error")]     string? BcSetupError,
    [property: JsonPropertyName("plan_id")]            string? PlanId,
    [property: JsonPropertyName("has_timing_baseline")] bool HasTimingBaseline,
    [property: JsonPropertyName("log_lines")]          IReadOnlyList<SweepLogLineView>? LogLines);

/// <summary>
/// The argument of `sweep.run(plan_id)`: it reuses the plan `sweep.prepare` produced.
/// </summary>
public sealed record SweepRunArgs(
    [property: JsonPropertyName("plan_id")] string? PlanId);

/// <summary>
/// The result of `sweep.run`.
/// </summary>
public sealed record SweepRunResultView(
    [property: JsonPropertyName("scope_refusal")] string? ScopeRefusal);
