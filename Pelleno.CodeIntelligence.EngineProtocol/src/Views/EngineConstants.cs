/*
 * Shared constants: four short entitlement codes, an enrolment timeout counted in seconds, and the
 * name of the GUI update channel.
 */
namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

public static class EngineConstants
{
    public const string EntitlementNetworkServer = "serve";
    public const string EntitlementSite = "site";
    public const string EntitlementAnalysisTasks = "tasks";
    public const string EntitlementSetupTracker = "setup";

    public const int EnrolmentTimeoutSeconds = 60;

    public const string UpdateChannelGui = "gui";
}
