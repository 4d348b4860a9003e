namespace IAPControlPanel.Storage
{
    using IAPControlPanel.Models;

    /// <summary>
    /// One pairing: a user's application paired with a device.
    /// </summary>
    public class PairingItem : IPairingItem
    {
        /// <summary>
        /// Gets or sets the SDK's id of the pairing, which deletes it.
        /// </summary>
        public int Id { get; set; }

        public string UserName { get; set; }

        public string DeviceName { get; set; }

        public string ApplicationName { get; set; }

        public TrustStatus TrustStatus { get; set; }
    }
}
