namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    /// <summary>
    /// Describes a tuning option for the client
    /// </summary>
    public class ClientTuningControl : IComparable<ClientTuningControl>
    {
        /// <summary>
        /// Gets or sets the control ID
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the default value of the item
        /// </summary>
        public decimal DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the current value of the item
        /// </summary>
        public decimal ActiveValue { get; set; }

        /// <summary>
        /// Gets or sets the proposed value of the control
        /// </summary>
        public decimal ProposedValue { get; set; }

        /// <summary>
        /// Gets or sets the boot value f control (if setting has not been committed)
        /// </summary>
        public decimal BootValue { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the setting requires a reboot
        /// </summary>
        public bool RequiresReboot { get; set; }

        /// <summary>
        /// Gets a list of supported values
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "Does not matter")]
        public List<decimal> SupportedValues { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the value is editable
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the name of the setting
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the control category
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the UI force display CPU feature ID (if not supported by CPU, this is an empty string)
        /// </summary>
        public string ShowDisabled { get; set; }

        /// <summary>
        /// Gets or sets the control description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the control units
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// Gets or sets the client control type? (slider, textbox, checkbox, dropdown)
        /// </summary>
        public string ControlType { get; set; }

        /// <summary>
        /// Gets or sets a comma-separated list of enumerated strings to display in list box controls
        /// </summary>
        public string Enumeration { get; set; }

        /// <summary>
        /// Gets or sets the order of the control in its category
        /// </summary>
        public int CategoryOrder { get; set; }

        /// <summary>
        /// Gets or sets the openclock ratio of the control (category, single tuning controls)
        /// </summary>
        public decimal Ratio { get; set; }

        /// <summary>
        /// Gets or sets the trail length of the control
        /// </summary>
        public uint TrailLength { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is the ratio control of a core the
        /// processor favours
        /// </summary>
        public bool IsFavoredCore { get; set; }

        /// <summary>
        /// Orders controls by ID
        /// </summary>
        public int CompareTo(ClientTuningControl other)
        {
            return other == null ? 1 : this.Id.CompareTo(other.Id);
        }

        /// <summary>
        /// Gets the min possible value
        /// </summary>
        /// <returns>A string representing the min possible value</returns>
        public string GetMinPossibleValue()
        {
            // The minimum is taken as the first element, so SupportedValues must be kept in
            // ascending order for this to be the real minimum.
            if (this.SupportedValues != null && this.SupportedValues.Count > 0)
            {
                // Invariant culture keeps the decimal point as '.', so the string parses the same
                // way under any locale.
                return this.SupportedValues[0].ToString(CultureInfo.InvariantCulture);
            }

            // An empty string, not zero, signals that no supported values are known; callers must
            // check for it before parsing.
            return string.Empty;
        }

        /// <summary>
        /// Gets the max possible value
        /// </summary>
        /// <returns>A string representing the max possible value</returns>
        public string GetMaxPossibleValue()
        {
            // The maximum is taken as the last element, which relies on the same ascending order
            // as the minimum.
            if (this.SupportedValues != null && this.SupportedValues.Count > 0)
            {
                // Count - 1 is safe only because of the count check above.
                return this.SupportedValues[this.SupportedValues.Count - 1].ToString(CultureInfo.InvariantCulture);
            }

            // Returns an empty string under the same conditions as GetMinPossibleValue, so both
            // bounds are always present or absent together.
            return string.Empty;
        }
    }

    /// <summary>
    /// Describes a value proposal for the client
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Items not compared")]
    public struct ClientTuningProposal
    {
        /// <summary>
        /// Gets or sets the control ID
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the proposed value
        /// </summary>
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Describes a value proposal for the client
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Items not compared")]
    public struct ClientTuningProposalResult
    {
        /// <summary>
        /// Gets or sets the control ID
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets or sets the resulting value (or current value if the proposal failed)
        /// </summary>
        public decimal Value { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the proposal succeded
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a reboot is needed to complete the task
        /// </summary>
        public bool RebootRequired { get; set; }
    }
}
