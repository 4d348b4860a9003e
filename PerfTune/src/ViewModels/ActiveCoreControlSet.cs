namespace PerfTune.ViewModels
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Model representing a set of controls for a given core
    /// </summary>
    internal struct ActiveCoreControlSet
    {
        /// <summary>
        /// Gets or sets the type of the control.
        /// </summary>
        /// <value>The type of the control.</value>
        public SupportedControlType ControlType;

        /// <summary>
        /// Gets or sets all control ids.
        /// </summary>
        /// <value>All control ids.</value>
        public List<string> AllControlIds;

        /// <summary>
        /// Gets or sets the value function.
        /// </summary>
        /// <value>The value function.</value>
        public Func<decimal> ValueFunction;

        /// <summary>
        /// Gets or sets the is proposed function.
        /// </summary>
        /// <value>The is proposed function.</value>
        public Action<bool> IsProposedFunction;

        /// <summary>
        /// Bundles the control type and ids of one core's controls with a getter for the current
        /// value and a callback that sets whether that value is proposed.
        /// </summary>
        public ActiveCoreControlSet(
            SupportedControlType controlType,
            List<string> allControlIds,
            Func<decimal> valueFunction,
            Action<bool> isProposedFunction)
        {
            this.ControlType = controlType;
            // The list is stored by reference, so later changes to it by the caller show through
            // this set.
            this.AllControlIds = allControlIds;
            this.ValueFunction = valueFunction;
            this.IsProposedFunction = isProposedFunction;
        }
    }
}
