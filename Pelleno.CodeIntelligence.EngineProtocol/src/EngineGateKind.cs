/*
 * Three gate kinds; None is the zero value, so it is the default.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol;

public enum EngineGateKind
{
    None,
    Licensed,
    Entitled,
}
