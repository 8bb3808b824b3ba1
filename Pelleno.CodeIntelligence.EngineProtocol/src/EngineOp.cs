/*
 * Names an engine operation and pairs it with JSON metadata for its arguments and result, and with
 * its gate.
 */
using System.Text.Json.Serialization.Metadata;
namespace Pelleno.CodeIntelligence.EngineProtocol;
public sealed record EngineOp<TArgs, TResult>(
    string Name,
    JsonTypeInfo<TArgs> ArgsInfo, JsonTypeInfo<TResult> ResultInfo,
    EngineGate Gate, bool ReplayOnRestart = false) : IEngineOp;
