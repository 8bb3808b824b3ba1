using System.Collections.Generic;
namespace Pelleno.CodeIntelligence.Gui.Views;
/// <summary>
/// Full-panel HTML shown in the repository items browser while a sweep
/// runs and while a report assembles, or when there is no report to show.
/// </summary>
/// <remarks>
/// The page uses no icon library and no loaded webfont. The mark draws in
/// once and then re-forms on a fixed heartbeat. A person can tell a live
/// page from a frozen one, and an idle panel does not keep animating.
/// </remarks>
internal static class SweepViewerPages
{
    /// <summary>
    /// How often, in milliseconds, the mark re-forms after the intro.
    /// </summary>
    private const int PulseIntervalMs = 30_000;

    /// <summary>
    /// How many re-forms are scheduled after the intro.
    /// </summary>
    private const int PulseCount = 60;

    /// <summary>
    /// How long the mark takes to draw on, in milliseconds.
    /// </summary>
    private const int IntroMs = 3000;

    /// <summary>
    /// One pass of the heartbeat, in milliseconds: the mark clearing and
    /// drawing back in. It begins and ends on the resting style, so it can
    /// run every 30s without the page ever appearing to snap forward.
    /// </summary>
    private const int PulseMs = 3500;

    /// <summary>
    /// While a sweep is assembling its report.
    /// </summary>
    public static string GeneratingData() =>
        Render("Generating data", "Building this project's report", animated: true);

    /// <summary>Shown instead of trying to load a report file that is not there.</summary>
    public static string NoReport() =>
        Render("No report yet", "Sweep this project to build one", animated: false);

    /// <summary>
    /// Shown when the licence does not include the publishable HTML report.
    /// This is a feature boundary, not an error.
    /// </summary>
    public static string NoSiteEntitlement() =>
        Render(
            "Not included in this licence",
            "The publishable HTML report is a partner capability. Your sweep, " +
            "your AI client and every query still work -- and a report someone " +
            "sends you opens here.",
            animated: false);

    /// <summary>
    /// Builds one <c>animation</c> value: the intro once, then
    /// <see cref="PulseCount"/> heartbeat passes every
    /// <see cref="PulseIntervalMs"/>, all shifted by <paramref name="offsetMs"/>.
    /// </summary>
    private static string Motion(string intro, string pulse, int offsetMs = 0)
    {
        // The intro starts at the shared offset, so a trailing node group draws on 120 or 240 ms
        // after the edges. With offset 0 the first segment reads "draw 3000ms ease-in-out 0ms".
        var segments = new List<string>(PulseCount + 1) { $"{intro} {IntroMs}ms ease-in-out {offsetMs}ms" };
        // The loop starts at 1, so no re-form lands at time zero on top of the intro. Pass i
        // starts at i × 30,000 ms plus the offset, so the last of 60 passes starts at 1,800,000 ms
        // (30 minutes) and ends 3,500 ms later. After that only the resting style remains, and the
        // page stops animating.
        for (var i = 1; i <= PulseCount; i++)
        {
            // A 3,500 ms pass inside a 30,000 ms interval never overlaps the next pass. The intro
            // (3,000 ms) also ends before the first pass at 30,000 ms.
            segments.Add($"{pulse} {PulseMs}ms ease-in-out {i * PulseIntervalMs + offsetMs}ms");
        }
        // CSS plays comma-separated animation values as independent animations on one element. The
        // 61 segments therefore act as one schedule with no script and no timer.
        return string.Join(',', segments);
    }

    /// <summary>
    /// The headline and detail are concatenated into the markup unescaped. Callers pass fixed
    /// literals, so any markup-special character added to them later is read as HTML.
    /// </summary>
    private static string Render(string headline, string detail, bool animated)
    {
        // The blinking dots only appear on animated pages. A static page such as "No report yet"
        // shows no activity cue, so it cannot be mistaken for work in progress.
        var dots = animated ? "<span class=\"dots\"><span>.</span><span>.</span><span>.</span></span>" : "";

        // Edges, caps and the first nodes share one offset so they re-form in
        // lockstep; the other nodes trail by 120 ms and 240 ms, in the intro
        // and in every re-form.
        var edges = animated ? Motion("draw", "redraw") : "none";
        // The caps use the same zero offset as the edges. They belong to the drawn strokes, so
        // they clear and return with them rather than with the nodes.
        var caps = animated ? Motion("capFade", "capRefade") : "none";
        // This is the default for every circle. The nth-child(3n) and (3n+1) rules override it, so
        // nodeA applies only to circles at positions 3n+2.
        var nodeA = animated ? Motion("pop", "repop") : "none";
        // Matched by nth-child(3n): with 11 circles these are positions 3, 6 and 9.
        var nodeB = animated ? Motion("pop", "repop", offsetMs: 120) : "none";
        // Matched by nth-child(3n+1): positions 1, 4, 7 and 10. Each circle is therefore in
        // exactly one of the three offset groups.
        var nodeC = animated ? Motion("pop", "repop", offsetMs: 240) : "none";

        // Keyframe names in the CSS (draw, redraw, pop, repop, capFade, capRefade) must match the
        // strings passed to Motion. A renamed keyframe silently drops that part of the animation.
        // The dash array and the 260 in the keyframes must agree for each edge to vanish fully and
        // return.
        return "<!doctype html>\r\n<html lang=\"en\">\r\n<head>\r\n<meta charset=\"utf-8\">\r\n<style>\r\n  :root{\r\n    --navy-deep:#0a1a33; --navy:#0d2347; --navy-light:#15315f;\r\n    --cyan:#3FB4BE; --green:#94D156; --ice:#e8f1fb;\r\n  }\r\n  *{margin:0;padding:0;box-sizing:border-box;}\r\n  html,body{height:100%;}\r\n  body{\r\n    background:radial-gradient(ellipse at 50% 38%, var(--navy-light) 0%, var(--navy) 45%, var(--navy-deep) 100%);\r\n    font-family:'Segoe UI',system-ui,sans-serif;\r\n    display:flex;align-items:center;justify-content:center;\r\n    overflow:hidden;\r\n  }\r\n  /* Static grid: texture without a repaint budget. */\r\n  .grid{\r\n    position:fixed;inset:0;\r\n    background-image:linear-gradient(rgba(63,180,190,0.05) 1px, transparent 1px),\r\n                     linear-gradient(90deg, rgba(63,180,190,0.05) 1px, transparent 1px);\r\n    background-size:64px 64px;\r\n    -webkit-mask-image:radial-gradient(ellipse at 50% 45%, #000 30%, transparent 75%);\r\n            mask-image:radial-gradient(ellipse at 50% 45%, #000 30%, transparent 75%);\r\n  }\r\n  .content{position:relative;display:flex;flex-direction:column;align-items:center;text-align:center;padding:0 2em;}\r\n  .mark{width:132px;height:146px;margin-bottom:30px;}\r\n  .logo{width:100%;height:100%;overflow:visible;}\r\n\r\n  /* Every rule here declares the RESTING style -- the formed mark -- and\r\n     the bursts are layered over it. fill-mode stays `none` on purpose:\r\n     reverting to the resting style is what makes a burst's end\r\n     invisible, and it is what leaves the mark complete in every gap and\r\n     after the last burst has run. */\r\n  /* The draw is scheduled on the GROUP, not on its 17 polylines.\r\n     stroke-dashoffset is an inherited SVG property, so one animation on\r\n     the <g> drives every stroke under it and the browser tracks one\r\n     animation instead of seventeen. That matters more than it sounds:\r\n     a scheduled-but-not-yet-started animation is not free to KEEP, only\r\n     free to WAIT for, and the cost scales with how many are pending.\r\n     Per-element scheduling put ~4,000 of them on this page and cost\r\n     3.96% of a core in the gaps against a 2.0% standing-still floor;\r\n     animating the groups instead leaves ~300 and costs 2.7%. */\r\n  .logo .edges{stroke-dashoffset:0;animation:" + edges + ";}\r\n  .logo .edges polyline{stroke-dasharray:260;}\r\n  .logo .nodes circle{\r\n    transform-box:fill-box;transform-origin:center;opacity:1;\r\n    animation:" + nodeA + ";\r\n  }\r\n  /* Small cascade so the nodes land in sequence, not all at once. */\r\n  .logo .nodes circle:nth-child(3n){animation:" + nodeB + ";}\r\n  .logo .nodes circle:nth-child(3n+1){animation:" + nodeC + ";}\r\n  /* The rounded end-caps that close the mark's open edges. They belong\r\n     to the drawn strokes, so they fade with the draw rather than\r\n     popping like the nodes -- and they fade together, so this too is one\r\n     animation on the group rather than five on the paths. */\r\n  .logo .caps{opacity:1;animation:" + caps + ";}\r\n\r\n  /* The intro: from nothing to the formed mark, once, as the page\r\n     appears. This is the reveal, so it starts from empty. */\r\n  @keyframes draw{from{stroke-dashoffset:260;}to{stroke-dashoffset:0;}}\r\n  @keyframes pop{\r\n    0%{opacity:0;transform:scale(.5);}\r\n    60%{opacity:1;transform:scale(1.12);}\r\n    100%{opacity:1;transform:scale(1);}\r\n  }\r\n  @keyframes capFade{0%,35%{opacity:0;}100%{opacity:1;}}\r\n\r\n  /* The heartbeat: the mark clears itself and draws back in. Starts and\r\n     ends on the resting style, so it can run every 30s without the page\r\n     ever appearing to jump -- which the intro, running once, can. */\r\n  @keyframes redraw{\r\n    0%{stroke-dashoffset:0;}\r\n    22%{stroke-dashoffset:260;}\r\n    100%{stroke-dashoffset:0;}\r\n  }\r\n  @keyframes repop{\r\n    0%{opacity:1;transform:scale(1);}\r\n    22%{opacity:0;transform:scale(.5);}\r\n    72%{opacity:1;transform:scale(1.12);}\r\n    100%{opacity:1;transform:scale(1);}\r\n  }\r\n  @keyframes capRefade{0%{opacity:1;}22%,55%{opacity:0;}100%{opacity:1;}}\r\n\r\n  h1{\r\n    font-size:30px;font-weight:600;letter-spacing:.06em;color:#fff;\r\n    text-transform:uppercase;\r\n  }\r\n  h1 .dots span{animation:blink 1.4s steps(1,end) infinite;}\r\n  h1 .dots span:nth-child(2){animation-delay:.35s;}\r\n  h1 .dots span:nth-child(3){animation-delay:.7s;}\r\n  @keyframes blink{0%,60%{opacity:0;}70%,100%{opacity:1;}}\r\n\r\n  .rule{\r\n    width:260px;height:2px;margin:22px 0 18px;\r\n    background:linear-gradient(90deg,transparent,var(--cyan),var(--green),transparent);\r\n  }\r\n  p{font-size:15px;font-weight:300;letter-spacing:.14em;color:var(--ice);opacity:.75;text-transform:uppercase;}\r\n  .brand{\r\n    position:fixed;bottom:26px;font-size:12px;letter-spacing:.18em;\r\n    color:rgba(232,241,251,.45);font-weight:500;text-transform:uppercase;\r\n  }\r\n</style>\r\n</head>\r\n<body>\r\n<div class=\"grid\"></div>\r\n<div class=\"content\">\r\n  <div class=\"mark\">\r\n    <svg class=\"logo\" viewBox=\"0 0 200.7 221.4\">\r\n      <defs><linearGradient id=\"g\" x1=\"9.3\" y1=\"42.7\" x2=\"179.3\" y2=\"187.7\" gradientUnits=\"userSpaceOnUse\">\r\n        <stop offset=\"0\" stop-color=\"#1088CE\"/><stop offset=\"0.45\" stop-color=\"#3FB4BE\"/>\r\n        <stop offset=\"0.75\" stop-color=\"#68CAA7\"/><stop offset=\"1\" stop-color=\"#94D156\"/>\r\n      </linearGradient></defs>\r\n      <g class=\"edges\" fill=\"none\" stroke=\"url(#g)\" stroke-linecap=\"round\" stroke-linejoin=\"round\">\r\n        <polyline points=\"102.30,19.20 23.10,65.00\" stroke-width=\"7.2\"/>\r\n        <polyline points=\"23.10,65.00 23.10,116.00\" stroke-width=\"7.2\"/>\r\n        <polyline points=\"23.10,156.50 54.20,174.60\" stroke-width=\"7.2\"/>\r\n        <polyline points=\"148.10,46.40 181.50,65.00 141.40,82.60\" stroke-width=\"7.2\"/>\r\n        <polyline points=\"181.50,65.00 181.50,156.50\" stroke-width=\"7.2\"/>\r\n        <polyline points=\"102.30,202.20 181.50,156.50 143.70,139.30\" stroke-width=\"7.2\"/>\r\n        <polyline points=\"102.30,19.20 102.30,62.00\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"102.30,62.00 62.40,82.80\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"102.30,62.00 141.40,82.60\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"23.10,65.00 62.40,82.80\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"62.40,82.80 109.70,109.30\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"62.40,82.80 62.40,137.30\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"23.10,156.50 62.40,137.30\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"62.40,137.30 109.70,109.30\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"62.40,137.30 102.30,160.00\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"102.30,160.00 102.30,202.20\" stroke-width=\"5.7\"/>\r\n        <polyline points=\"143.70,139.30 102.30,160.00\" stroke-width=\"5.7\"/>\r\n      </g>\r\n      <g class=\"caps\" fill=\"url(#g)\">\r\n        <path d=\"M 100.46 22.30 L 135.52 43.12 A 13.00 13.00 0 0 1 139.20 36.93 L 104.14 16.10 A 3.60 3.60 0 0 0 100.46 22.30 Z\"/>\r\n        <path d=\"M 26.70 156.50 L 26.70 127.55 A 12.10 12.10 0 0 1 19.50 127.55 L 19.50 156.50 A 3.60 3.60 0 0 0 26.70 156.50 Z\"/>\r\n        <path d=\"M 104.09 199.08 L 63.43 175.75 A 9.30 9.30 0 0 1 59.85 181.99 L 100.51 205.32 A 3.60 3.60 0 0 0 104.09 199.08 Z\"/>\r\n        <path d=\"M 63.76 134.79 L 34.80 119.10 A 12.10 12.10 0 0 1 32.08 124.11 L 61.04 139.81 A 2.85 2.85 0 0 0 63.76 134.79 Z\"/>\r\n        <path d=\"M 137.03 180.76 L 112.47 163.62 A 10.80 10.80 0 0 1 109.21 168.30 L 133.77 185.44 A 2.85 2.85 0 0 0 137.03 180.76 Z\"/>\r\n      </g>\r\n      <g class=\"nodes\" fill=\"url(#g)\">\r\n        <circle cx=\"148.10\" cy=\"46.40\" r=\"12.00\"/>\r\n        <circle cx=\"46.90\" cy=\"51.20\" r=\"8.40\"/>\r\n        <circle cx=\"102.30\" cy=\"62.00\" r=\"10.50\"/>\r\n        <circle cx=\"141.40\" cy=\"82.60\" r=\"10.00\"/>\r\n        <circle cx=\"62.40\" cy=\"82.80\" r=\"12.90\"/>\r\n        <circle cx=\"109.70\" cy=\"109.30\" r=\"13.00\"/>\r\n        <circle cx=\"23.10\" cy=\"116.00\" r=\"11.10\"/>\r\n        <circle cx=\"62.40\" cy=\"137.30\" r=\"12.50\"/>\r\n        <circle cx=\"143.70\" cy=\"139.30\" r=\"8.80\"/>\r\n        <circle cx=\"102.30\" cy=\"160.00\" r=\"9.80\"/>\r\n        <circle cx=\"54.20\" cy=\"174.60\" r=\"8.30\"/>\r\n      </g>\r\n    </svg>\r\n  </div>\r\n  <h1>" + headline + dots + "</h1>\r\n  <div class=\"rule\"></div>\r\n  <p>" + detail + "</p>\r\n</div>\r\n<div class=\"brand\">Pelleno Code Intelligence</div>\r\n</body>\r\n</html>";
    }
}
