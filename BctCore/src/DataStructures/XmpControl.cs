namespace BctCore.DataStructures
{
    /// <summary>
    /// Structure to represent XMP control values
    /// </summary>
    public class XmpControl
    {
        /// <summary>
        /// Gets or sets the control Id
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        /// Gets the name of the current control given the control Id
        /// </summary>
        public string Name
        {
            // Derived from Id on each read and has no setter, so it cannot go out of step with Id.
            get { return BravaRex.Common.ControlIdHelper.ControlIdToControlName(this.Id); }
        }

        /// <summary>
        /// Gets or sets the value for profile 1
        /// </summary>
        public decimal Profile1Value
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value for profile 2
        /// </summary>
        public decimal Profile2Value
        {
            get;
            set;
        }
    }
}
