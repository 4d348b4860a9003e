/*
 * Persists the auto-tuning state, the current session id, the sessions and their progress through
 * short-lived SqlCompactAdapter instances. State and session id share a single row. Each update
 * reads that row, changes one field and stores it back, so setting one field keeps the other.
 * Sessions and progress rows are only inserted or selected by SessionId, and nothing here updates
 * or deletes them.
 */
namespace BravaRex.Core.Client.Tuning.Profiles
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common.Database;
    using BravaRex.Core.Client.AutoTuning;

    /// <summary>
    /// Keeps auto-tuning in the profile database: one AutoTuneCurrent row with the state and the
    /// session id, a row per session in AutoTuneSessions and per event in AutoTuneProgress. As the
    /// profiles do, each call opens its own adapter on the file. With no row yet no session is in
    /// progress, which reads as Complete.
    /// </summary>
    public class AutoTuneDb : IAutoTuneDb
    {
        private const string CurrentTable = "AutoTuneCurrent";
        private const string SessionsTable = "AutoTuneSessions";
        private const string ProgressTable = "AutoTuneProgress";
        /// <summary>
        /// The key used to look up both sessions and progress rows.
        /// </summary>
        private const string SessionIdColumn = "SessionId";

        private readonly string databasePath;

        public AutoTuneDb(string databasePath)
        {
            this.databasePath = databasePath;
        }

        public AutoTuneState GetCurrentState()
        {
            // A missing row reads as Complete.
            return ReadCurrent()?.State ?? AutoTuneState.Complete;
        }

        public void UpdateState(AutoTuneState state)
        {
            // Goes through UpdateCurrent so the stored session id is kept.
            UpdateCurrent(current => current.State = state);
        }

        public string GetCurrentSessionId()
        {
            // Null when no row exists yet.
            return ReadCurrent()?.SessionId;
        }

        public void UpdateSessionId(string sessionId)
        {
            UpdateCurrent(current => current.SessionId = sessionId);
        }

        public AutoTuneSession GetSession(string sessionId)
        {
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(databasePath, true))
            {
                // Null when no session matches; if several match, only the first returned is used.
                return adapter.Select<AutoTuneSession>(SessionsTable, new[] { SessionIdColumn }, sessionId).FirstOrDefault();
            }
        }

        public void CreateSession(AutoTuneSession session)
        {
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(databasePath, true))
            {
                adapter.Insert(session, SessionsTable);
            }
        }

        public List<AutoTuneProgress> GetProgressBySessionId(string sessionId)
        {
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(databasePath, true))
            {
                // Every progress row of the session, in the order the adapter returns them.
                return adapter.Select<AutoTuneProgress>(ProgressTable, new[] { SessionIdColumn }, sessionId);
            }
        }

        public void AddProgress(AutoTuneProgress progress)
        {
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(databasePath, true))
            {
                adapter.Insert(progress, ProgressTable);
            }
        }

        private AutoTuneCurrent ReadCurrent()
        {
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(databasePath, true))
            {
                // Reads the whole table and keeps only the first row.
                return adapter.Retrieve<AutoTuneCurrent>(CurrentTable).FirstOrDefault();
            }
        }

        private void UpdateCurrent(Action<AutoTuneCurrent> change)
        {
            // A new row starts as Complete, so setting only the session id on an empty table still
            // reads back as Complete.
            AutoTuneCurrent current = ReadCurrent() ?? new AutoTuneCurrent { State = AutoTuneState.Complete };
            // The change is applied in memory between two separate adapters, one for the read and
            // one for the write.
            change(current);
            using (SqlCompactAdapter adapter = new SqlCompactAdapter(databasePath, true))
            {
                // Stores the single row whether it was read or newly made.
                adapter.Store(new List<AutoTuneCurrent> { current }, CurrentTable);
            }
        }

        /// <summary>
        /// The one row of AutoTuneCurrent.
        /// </summary>
        private class AutoTuneCurrent
        {
            public AutoTuneState State { get; set; }

            public string SessionId { get; set; }
        }
    }
}
