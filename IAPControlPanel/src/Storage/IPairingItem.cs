namespace IAPControlPanel.Storage
{
    /// <summary>
    /// An entry of the pairings list; the list is grouped by user name.
    /// </summary>
    public interface IPairingItem
    {
        string UserName { get; set; }
    }
}
