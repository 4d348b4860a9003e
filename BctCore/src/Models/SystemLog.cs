/*
 * Keeps a lock-guarded list of status messages and raises an event for each new one.
 */
using System;
using System.Collections.Generic;
using BctCore.DataStructures;
using BctCore.Interfaces;

namespace BctCore.Models
{
    public class SystemLog : ISystemLog
    {
        /// <summary>
        /// Guards both adding and copying, so a reader never sees the list mid-update.
        /// </summary>
        private object lockObject = new object();

        public SystemLog()
        {
            Messages = new List<StatusMessage>();
        }

        public event Func<StatusMessage, bool> OnSystemMessage;

        private List<StatusMessage> messages;

        public List<StatusMessage> Messages
        {
            get
            {
                lock (lockObject)
                {
                    // Returns a copy, so callers can enumerate or change it without holding the
                    // lock or altering the log.
                    return new List<StatusMessage>(messages);
                }
            }
            private set { messages = value; }
        }

        public void LogSystemMessage(StatusType statusType, string msg)
        {
            lock (lockObject)
            {
                var statusMesssage = new StatusMessage();
                statusMesssage.Status = statusType;
                statusMesssage.Message = msg;
                messages.Add(statusMesssage);
                // The handler runs inside the lock, so another thread logging meanwhile waits
                // until it returns; its bool result is ignored.
                if (OnSystemMessage != null)
                {
                    OnSystemMessage(statusMesssage);
                }
            }
        }
    }
}
