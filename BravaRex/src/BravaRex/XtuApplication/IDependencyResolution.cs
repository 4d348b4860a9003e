namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// Exposing raw and resolved core ratios, there is limited other access to these function relative to the 
    /// prime access route which is the ResolveDependencies method.
    /// </summary>
    public interface IDependencyResolution
    {
        /// <summary>
        /// Gets Resolved Core Ratio Limit For All Cores.
        /// </summary>
        /// <returns>Resolved Core Ratio Limit For All Cores.</returns>
        uint[] GetAcCoreRatios();

        /// <summary>
        /// Gets Resolved Core Ratio Limit For Per-Core
        /// </summary>
        /// <returns>Resolved Core Ratio Limit For Per Core.</returns>
        uint[] GetPerCoreRatios();

        /// <summary>
        /// Resolve potential clashes between tuning controls by placing them in a state that are enforceable by the hardware.
        /// </summary>
        /// <param name="tuningState">List of existing tuning controls.</param>
        /// <param name="tuningProposal">List of proposed tuning controls</param>
        /// <returns>List of all tuning controls and items that were modified to allow the tuning to be successful.</returns>
        IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal);
    }
}
