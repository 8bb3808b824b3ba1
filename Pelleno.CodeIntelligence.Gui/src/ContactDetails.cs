/*
 * Holds fixed contact values and builds an access-request mailto link from them.
 */
namespace Pelleno.CodeIntelligence.Gui;

static class ContactDetails
{
    public const string Email = "support@vendor.example";
    public const string Homepage = "https://vendor.example";

    /// <summary>
    /// EscapeDataString turns spaces into %20, keeping the subject one valid query value.
    /// </summary>
    public static string AccessRequestMailto =>
        $"mailto:{Email}?subject={Uri.EscapeDataString("Pelleno Code Intelligence - access request")}";
}
