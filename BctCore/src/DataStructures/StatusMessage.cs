namespace BctCore.DataStructures
{
    /// <summary>
    /// Represents a status message that is sent to the UI
    /// </summary>
    public class StatusMessage
    {
        public StatusType Status { get; set; }
        
        public string Message { get; set; }
    }
}
