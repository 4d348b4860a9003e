/*
 * Pairing events, one of which carries a string, plus a method to cancel the connection.
 */
using System;

namespace PerfTune
{
    public interface IPocketXtuManager
    {
        void CancelConnection();
        event Action<string> ClientPairing;
        event Action PairingCompleted;
    }
}
