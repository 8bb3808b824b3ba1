using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// One witness location of a Setup field use: the referencing source object
/// (name/id), the nearest enclosing procedure name, the source line, and the
/// access kinds at that site (read / write / filter / conditional).
/// <para>
/// <see cref="AppName" /> and <see cref="ObjectKind" /> qualify the object
/// reference close to a referencing app: object ids are namespace-partial,
/// so a cross-app page reference is <c>Page "Standard Sales Quote"
/// (page 1304)</c> only together with its app.
/// </para>
/// </summary>
public sealed record SetupFieldUseLocationView(
    string AppName,
    string ObjectKind,
    int ObjectId,
    string ObjectName,
    string CallerFunction,
    int? Line,
    IReadOnlyList<string> AccessKinds);
