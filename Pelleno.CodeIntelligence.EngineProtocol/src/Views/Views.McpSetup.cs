/*
 * Immutable record passing a project root and a registers root for MCP setup building.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;
public sealed record McpSetupBuildArgs ( string ProjectRoot, string RegistersRoot ) { }
