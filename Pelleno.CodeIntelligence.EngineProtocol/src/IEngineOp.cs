/*
 * Each operation exposes a name, an EngineGate and a restart-replay flag.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol;

public interface IEngineOp
{
    string Name { get; }

    EngineGate Gate { get; }

    bool ReplayOnRestart { get; }
}
