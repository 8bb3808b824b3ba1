using System;
namespace Pelleno.CodeIntelligence.Gui.Views;
/// <summary>
/// Three-part (Major.Minor.Build) version display.
/// </summary>
internal static class VersionDisplay
{
    /// <summary>
    /// A null version shows as "0.0.0". A two-part version has Build −1, which Math.Max clamps to
    /// 0, so 1.2 shows as "1.2.0".
    /// </summary>
    public static string ThreePart(Version? v) => $"{v?.Major ?? 0}.{v?.Minor ?? 0}.{Math.Max(v?.Build ?? 0, 0)}";
}
