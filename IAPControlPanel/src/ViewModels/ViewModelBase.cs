namespace IAPControlPanel.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Base class providing common functionality for view models.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// The handlers attached to the PropertyChanged event.
        /// </summary>
        private PropertyChangedEventHandler propertyChangedHandler;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler current = this.propertyChangedHandler;
                // Lock-free subscribe: the loop retries until no other thread has swapped the
                // delegate in between, so concurrent subscribers are never lost.
                do
                {
                    original = current;
                    var combined = (PropertyChangedEventHandler)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedHandler, combined, original);
                } while (current != original);
            }

            remove
            {
                PropertyChangedEventHandler original;
                PropertyChangedEventHandler current = this.propertyChangedHandler;
                // Same retry pattern as add, so a concurrent add or remove is not overwritten.
                do
                {
                    original = current;
                    var combined = (PropertyChangedEventHandler)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.propertyChangedHandler, combined, original);
                }
                while (current != original);
            }
        }

        /// <summary>
        /// Invokes the PropertyChanged event with the specified property information.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that has changed.
        /// </param>
        protected void RaisePropertyChanged(string propertyName)
        {
            // Copied to a local first so a concurrent unsubscribe that leaves the field null
            // cannot cause a null call between the check and the invoke.
            var handler = this.propertyChangedHandler;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
