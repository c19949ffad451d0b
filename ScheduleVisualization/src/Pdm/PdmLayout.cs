/*
 * Immutable records describe a diagram layout: a PdmLayout holds column lefts and widths, content
 * width, group bands and the flat node list, and each band nests its nodes and sub-bands.
 */
using System;
using System.Collections.Generic;

namespace ScheduleVisualization.Pdm;

internal sealed record PdmNode(
    int TaskUid,
    string Name,
    DateTime Start,
    DateTime Finish,
    double Xpx,
    int Layer,
    int RowIndex,
    bool IsMilestone,
    double WidthPx);

internal sealed record PdmSubBand(
    string Key,
    string DisplayName,
    IReadOnlyList<PdmNode> Nodes,
    int RowCount,
    IReadOnlyList<double> RowGaps,
    IReadOnlyList<WbsLevelCell> Chain);

/// <summary>
/// One entry of a sub-band's Chain, pairing a level number with a key and display name.
/// </summary>
internal readonly record struct WbsLevelCell(int Level, string Key, string DisplayName);

internal sealed record PdmGroupBand(
    string Key,
    string DisplayName,
    IReadOnlyList<PdmNode> Nodes,
    IReadOnlyList<PdmSubBand> SubBands,
    int RowCount,
    int StageLevel);

internal sealed record PdmLayout(
    IReadOnlyList<double> ColumnLefts,
    IReadOnlyList<double> ColumnWidths,
    double ContentWidthPx,
    IReadOnlyList<PdmGroupBand> Bands,
    IReadOnlyList<PdmNode> Nodes);
