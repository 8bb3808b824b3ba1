/*
 * Describes an engine operation's access requirement: none, licensed, or a named entitlement.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol;
public sealed record EngineGate(EngineGateKind Kind, string? Entitlement = null)
{
    public static readonly EngineGate None = new(EngineGateKind.None);
    public static readonly EngineGate Licensed = new(EngineGateKind.Licensed);
    /// <summary>
    /// Unlike None and Licensed, this gate carries an entitlement name.
    /// </summary>
    public static EngineGate Entitled(string entitlement) =>
        new(EngineGateKind.Entitled, entitlement);
}
