/*
 * Holds one property change for event handlers: the namespace, the name, and the new and old
 * string values, none of which callers can change.
 */
namespace Intel.ApplicationPairing
{
    using System;

    public class PropertyChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The @ prefix lets the C# keyword namespace serve as a parameter name.
        /// </summary>
        internal PropertyChangedEventArgs(string @namespace, string name, string newValue, string oldValue)
        {
            this.Namespace = @namespace;
            this.Name = name;
            this.NewValue = newValue;
            this.OldValue = oldValue;
        }

        public string OldValue { get; private set; }
        public string NewValue { get; private set; }
        public string Name { get; private set; }
        public string Namespace { get; private set; }
    }
}
