using System.Collections.Generic;

namespace Pelleno.CodeIntelligence.EngineProtocol.Views;

/// <summary>
/// The stored-analysis status of one sweep's analysis folder. <see cref="ObjectsTotal"/>
/// counts the customer objects checked; <see cref="Current"/>, <see cref="Stale"/>,
/// <see cref="PendingAi"/>, <see cref="Missing"/> and <see cref="Unreadable"/> count them
/// by status. <see cref="RowsTotal"/> counts the problem rows and <see cref="Rows"/> holds
/// those listed. <see cref="OrphanFilesTotal"/> counts the files in the folder that belong
/// to no object of the sweep.
/// </summary>
public sealed record AnalysisStatusView(
    string AnalysisDir,
    bool FolderExists,
    string SweepId,
    int ObjectsTotal,
    int Current,
    int Stale,
    int PendingAi,
    int Missing,
    int Unreadable,
    int RowsTotal,
    IReadOnlyList<AnalysisStatusRowView> Rows,
    int OrphanFilesTotal,
    string Advice);
