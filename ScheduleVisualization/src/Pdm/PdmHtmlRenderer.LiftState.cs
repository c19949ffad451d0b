namespace ScheduleVisualization.Pdm;

internal static partial class PdmHtmlRenderer
{
    /// <summary>
    /// One whole trial of the lateral-link lift — everything LiftLateralLinks rewrites,
    /// proposed without a shared buffer, so a candidate the gate rejects cannot bleed into
    /// the next trial; the winner's arrays are copied into the live geometry.
    /// </summary>
    internal readonly partial record struct LiftTrial(double[] ExitDy, double[] SlotXs,
                                                      LinkDetour[] Detours, double[] AccessDy);

    /// <summary>
    /// The fixed inputs one lateral-link lift pass works from: the planned links, the group's
    /// members, the node anchors, the corridor label bands, and the baselines a lift must not
    /// worsen (minimum parallel gap, ungapped crossings, group crossings, line-box clearance). The handler reads
    /// and rewrites the per-link geometry arrays a <see cref="LiftTrial"/> carries — this
    /// record stays loop-constant.
    /// </summary>
    internal readonly record struct LiftContext(
        IReadOnlyList<LinkPlan> Plans,
        List<(LinkPlan Plan, int Index)> Members,
        IReadOnlyList<NodeAnchor> Anchors,
        IReadOnlyDictionary<(double Hi, double Lo), double> Bands,
        double Gap0,
        int Ungap0,
        int Before,
        double Box0);

    /// <summary>
    /// The live per-link geometry a winning <see cref="LiftTrial"/> is committed into.
    /// </summary>
    internal sealed class LiftGeometry
    {
        /// <summary>
        /// Stores the caller's arrays by reference, so whoever built them sees every commit through
        /// their own array instances.
        /// </summary>
        public LiftGeometry(double[] exitDy, double[] slotXs, LinkDetour[] detours,
                            double[] accessDy)
        {
            Exit = exitDy;
            Xs = slotXs;
            Detours = detours;
            Access = accessDy;
        }

        public double[] Exit { get; }
        public double[] Xs { get; }
        public LinkDetour[] Detours { get; }
        public double[] Access { get; }

        /// <summary>
        /// Copies element-wise into the existing arrays instead of swapping references, so the live
        /// arrays keep their identity and the trial's arrays stay separate from them afterward.
        /// </summary>
        public void Commit(LiftTrial trial)
        {
            // Each trial array must be no longer than its live counterpart or CopyTo throws; a
            // shorter one leaves the live tail unchanged. A throw partway leaves the earlier
            // arrays already overwritten.
            trial.ExitDy.CopyTo(Exit, 0);
            trial.SlotXs.CopyTo(Xs, 0);
            trial.Detours.CopyTo(Detours, 0);
            trial.AccessDy.CopyTo(Access, 0);
        }
    }
}
