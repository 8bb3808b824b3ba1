/*
 * Saved parallelism settings arrive as strings, while the view holds integer counts, an auto flag
 * and optional maximums.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;
public sealed record ParallelismArgs ( string AugmentHelpersSaved, string MaxHelpersSaved, string MaxParallelAppsSaved ) { }
public sealed record ParallelismView ( int AugmentHelpers, bool AugmentHelpersIsAuto, int? MaxHelpers, int? MaxParallelApps ) { }
