/*
 * Contract for a system log that holds status messages, logs one by severity, and raises an event
 * taking a StatusMessage and returning bool.
 */
using System;
using System.Collections.Generic;
using BctCore.DataStructures;

namespace BctCore.Interfaces
{
    using System;
    using System.Collections.Generic;

    using BctCore.DataStructures;

    public interface ISystemLog
    {
        event Func<StatusMessage, bool> OnSystemMessage;

        List<StatusMessage> Messages { get; }

        void LogSystemMessage(StatusType statusType, string msg);
    }
}
