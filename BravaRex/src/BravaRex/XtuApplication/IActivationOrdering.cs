namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;

    /// <summary>
    /// When multiple changes are user initiated, the order in which the activations are performed is not well defined.
    /// This method accepts changes submitted by the user, the current tuning configuration and provides a stable and consistent
    /// order in which to perform the activations.
    /// </summary>
    public interface IActivationOrdering
    {
        /// <summary>
        /// Order proposable tuning control so that they may be activated in a determined order.
        /// </summary>
        /// <param name="changeList">Full list of all controls that are being changed (typically from the UI).</param>
        /// <param name="existingControls">Full list of the tuning control state when the Tuning Controls were obtained from the platform.</param>
        /// <returns>Enumeration of the existing changes in the order they must be activated (specific removals occur separately).</returns>
        IEnumerable<ProposableTuningControl> OrderActivation(IEnumerable<ProposableTuningControl> changeList, IEnumerable<ProposableTuningControl> existingControls);
    }
}
