using JsonName = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// Tipamento único dos argumentos de leitura do PV-SWEEP — consome a fonte
/// canônica `sweep.prepare`.
/// </summary>
public sealed record SweepPrepareArgs(
    [property: JsonName("project_root")]         string? ProjectRoot,
    [property: JsonName("extracted_source_dir")] string? ExtractedSourceDir);

/// <summary>
/// Linha tipada de log do plano. O nível do log chega à UI junto com o texto,
/// sem heurística no receptor.
/// </summary>
public sealed record SweepLogLineView(
    [property: JsonName("level")] string? Level,
    [property: JsonName("text")]  string? Text);

/// <summary>
/// Plano retornado por `sweep.prepare`.
/// </summary>
public sealed record SweepPlanView(
    [property: JsonName("bc_setup_error")]     string? BcSetupError,
    [property: JsonName("plan_id")]            string? PlanId,
    [property: JsonName("has_timing_baseline")] bool HasTimingBaseline,
    [property: JsonName("log_lines")]          IReadOnlyList<SweepLogLineView>? LogLines);

/// <summary>
/// Argumento de `sweep.run(plan_id)`. Reutiliza o plano produzido por `sweep.prepare`.
/// </summary>
public sealed record SweepRunArgs(
    [property: JsonName("plan_id")] string? PlanId);

/// <summary>
/// Resultado de `sweep.run`.
/// </summary>
public sealed record SweepRunResultView(
    [property: JsonName("scope_refusal")] string? ScopeRefusal);
