namespace ScheduleVisualization.Pdm;

/// <summary>
/// The Precedence Diagramming Method view: one box per activity with its id,
/// name, duration, and early-start / early-finish dates, laid out left to right
/// in the schedule's own logic order and connected by orthogonal routed
/// connectors whose target end carries the arrowhead.
///
/// Lag is a link attribute in the PDM view, never a drawn row: a positive-lag
/// connector carries a '+d' annotation beside its trunk.
/// </summary>
internal static partial class PdmHtmlRenderer
{
    /// <summary>A placed lag annotation: its lower-left anchor and its text.</summary>
    private readonly record struct LagPlacement(double Xpx, double Ypx, string Text)
    {
        /// <summary>Gets the anchor x in pixels (the annotation's lower-left x).</summary>
        public double Xpx { get; init; } = Xpx;

        /// <summary>Gets the anchor y in pixels (the annotation's lower-left baseline y).</summary>
        public double Ypx { get; init; } = Ypx;

        /// <summary>Gets the annotation text.</summary>
        public string Text { get; init; } = Text;
    }

    /// <summary>A fan-in horizontal segment along a box's top or bottom edge,
    /// spanning <c>[Lo, Hi]</c> at <c>Y</c> and stamped with the link whose
    /// segment it is: a shared rail or staging lane (<c>Incoming == false</c>)
    /// or an incoming member's rising leg (<c>Incoming == true</c>).</summary>
    internal readonly record struct FlatSeg(double Y, double Lo, double Hi, int Link, bool Incoming)
    {
        /// <summary>Gets the y of this segment (the box's top or bottom edge).</summary>
        public double Y { get; init; } = Y;

        /// <summary>Gets the lower x extent of this segment in pixels.</summary>
        public double Lo { get; init; } = Lo;

        /// <summary>Gets the upper x extent of this segment in pixels.</summary>
        public double Hi { get; init; } = Hi;

        /// <summary>Gets the index of the link whose fan-in segment this is.</summary>
        public int Link { get; init; } = Link;

        /// <summary>Gets whether this segment is an incoming link's rising leg rather than a shared rail or a staging lane.</summary>
        public bool Incoming { get; init; } = Incoming;
    }

    /// <summary>A single U-turn detour: a horizontal run at <c>LaneY</c> from
    /// <c>StartX</c> to <c>EndX</c>.</summary>
    internal readonly record struct Detour(double LaneY, double StartX, double EndX)
    {
        /// <summary>Gets the y of this detour's horizontal run.</summary>
        public double LaneY { get; init; } = LaneY;

        /// <summary>Gets the x where this detour's horizontal run starts.</summary>
        public double StartX { get; init; } = StartX;

        /// <summary>Gets the x where this detour's horizontal run ends.</summary>
        public double EndX { get; init; } = EndX;
    }

    /// <summary>Every detour a link carries: <c>Out</c> is its departure-side
    /// detour and <c>In</c> its arrival-side detour, each null when the link
    /// has none.</summary>
    internal readonly record struct LinkDetour(
        bool Merged, Detour? Out, Detour? In)
    {
        /// <summary>Gets whether this link is an incoming member of a merged join, sharing a rising leg with its fan-in siblings.</summary>
        public bool Merged { get; init; } = Merged;

        /// <summary>Gets this link's departure-side detour, or null.</summary>
        public Detour? Out { get; init; } = Out;

        /// <summary>Gets this link's arrival-side detour, or null.</summary>
        public Detour? In { get; init; } = In;
    }

    /// <summary>A cycle's selected turn column: its vertical span
    /// <c>[Y1, Y2]</c>, and whether the outgoing and incoming near arms follow
    /// the U-turn.</summary>
    internal readonly record struct TurnColumn(
        double Y1, double Y2, bool DrawOutNearArm, bool DrawInNearArm)
    {
        /// <summary>Gets the low endpoint of the column's vertical span.</summary>
        public double Y1 { get; init; } = Y1;

        /// <summary>Gets the high endpoint of the column's vertical span.</summary>
        public double Y2 { get; init; } = Y2;

        /// <summary>Gets whether the outgoing near arm follows the U-turn.</summary>
        public bool DrawOutNearArm { get; init; } = DrawOutNearArm;

        /// <summary>Gets whether the incoming near arm follows the U-turn.</summary>
        public bool DrawInNearArm { get; init; } = DrawInNearArm;
    }

    /// <summary>The routing state and scores frozen before an exit
    /// transposition is explored, so a rejected move can be restored.</summary>
    internal readonly record struct ExitSwapGate(
        IReadOnlyList<LinkPlan> Plans,
        IReadOnlyList<double> SlotXs,
        IReadOnlyList<double> AccessDy,
        IReadOnlyList<LinkDetour> Detours,
        IReadOnlyList<NodeAnchor> Anchors,
        int GroupCrossings,
        double Gap0,
        int Ungap0,
        double Box0,
        int Overlap0);
}
