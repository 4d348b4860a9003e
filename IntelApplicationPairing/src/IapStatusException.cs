namespace Intel.ApplicationPairing
{
    using System;

    /// <summary>
    /// Reports a failed SDK call with the status it returned, or a misuse of the wrapper by message.
    /// </summary>
    [Serializable]
    public class IapStatusException : Exception
    {
        public IapStatusException(IapStatus status)
            : base("The pairing SDK returned " + status + ".")
        {
            this.Status = status;
        }

        public IapStatusException(string message)
            : base(message)
        {
            this.Status = IapStatus.UnknownError;
        }

        public IapStatus Status { get; private set; }
    }
}
