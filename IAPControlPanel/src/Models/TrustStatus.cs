namespace IAPControlPanel.Models
{
    /// <summary>
    /// Whether the user trusts a paired device; the values are the SDK's.
    /// </summary>
    public enum TrustStatus
    {
        Trusted = 0,
        Untrusted = 1,
        Denied = 2
    }
}
