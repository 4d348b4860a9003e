namespace IAPControlPanel.Storage
{
    /// <summary>
    /// Represents a username not tied to pairings.
    /// </summary>
    public class UserWithoutPairingsItem : IPairingItem
    {
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string UserName
        {
            // This is the only data such an item carries; it has no device or application.
            get;
            set;
        }
    }
}
