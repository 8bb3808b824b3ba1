using System.Text.Json.Serialization;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Tipamento único dos argumentos de leitura do PV-SWEEP — consome a fonte
/// canônica `sweep.prepare`.
/// </summary>
public sealed record SweepPrepareArgs(
    [property: JsonPropertyName("project_root")]         string? ProjectRoot,
    [property: JsonPropertyName("extracted_source_dir")] string? ExtractedSourceDir);

/// <summary>
/// Linha tipada de log do plano. O nível do log chega à UI junto com o texto,
/// sem heurística no receptor.
/// </summary>
public sealed record SweepLogLineView(
    [property: JsonPropertyName("level")] string? Level,
    [property: JsonPropertyName("text")]  string? Text);

/// <summary>
/// Plano retornado por `sweep.prepare`.
/// </summary>
public sealed record SweepPlanView(
    [property: JsonPropertyName("bc_setup_error")]     string? BcSetupError,
    [property: JsonPropertyName("plan_id")]            string? PlanId,
    [property: JsonPropertyName("has_timing_baseline")] bool HasTimingBaseline,
    [property: JsonPropertyName("log_lines")]          IReadOnlyList<SweepLogLineView>? LogLines);

/// <summary>
/// Argumento de `sweep.run(plan_id)`. Reutiliza o plano produzido por `sweep.prepare`.
/// </summary>
public sealed record SweepRunArgs(
    [property: JsonPropertyName("plan_id")] string? PlanId);

/// <summary>
/// Resultado de `sweep.run`.
/// </summary>
public sealed record SweepRunResultView(
    [property: JsonPropertyName("scope_refusal")] string? ScopeRefusal);
