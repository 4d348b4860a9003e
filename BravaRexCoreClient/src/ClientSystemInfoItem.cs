namespace BravaRex.Core.Client
{
    /// <summary>
    /// Describes a property for the client to display
    /// </summary>
    public class ClientSystemInfoItem
    {
        /// <summary>
        /// The parameters are in category, id, name order, which differs from the property
        /// assignment order below; callers pass them positionally.
        /// </summary>
        public ClientSystemInfoItem(string category, string id, string name, string value, string description, int instanceId, int order)
        {
            Name = name;
            Id = id;
            Value = value;
            Category = category;
            Description = description;
            // Memory rows start at 1, leaving 0 for the total; graphics rows start at 0, and
            // single-instance categories always use 0.
            InstanceId = instanceId;
            // Order sorts items within a category and instance; items sharing a value have no
            // defined relative order.
            Order = order;
        }

        /// <summary>
        /// Gets or sets the item name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the item ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the item Value
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the item Category
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Gets or sets the item Description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the device instance index of the item
        /// </summary>
        public int InstanceId { get; set; }

        /// <summary>
        /// Gets or sets the item order
        /// </summary>
        public int Order { get; set; }
    }
}
