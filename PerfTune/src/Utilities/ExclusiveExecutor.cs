/*
 * Runs one action at a time on a new background thread, guarded by a flag held under a lock.
 * Execute claims the flag, or returns false if it is already taken. The flag stays set until the
 * action or other code calls EndExecute, which is why the action receives the executor.
 * ExecutionStatusChanged fires after each claim and each release.
 */
using System.Threading;

namespace PerfTune.Utilities
{
    public class ExclusiveExecutor
    {
        public event System.Action ExecutionStatusChanged;

        public bool Execute(System.Action<ExclusiveExecutor> action)
        {
            lock (_lock)
            {
                if (_executing)
                    return false;

                _executing = true;
            }

            ExecutionStatusChanged?.Invoke();
            Thread thread = new Thread( () => action.Invoke( this ) );
            thread.Start();

            return true;
        }
        public bool Execute<T>(System.Action<ExclusiveExecutor, T> action, T userParam)
        {
            lock (_lock)
            {
                if (_executing)
                    return false;

                _executing = true;
            }

            ExecutionStatusChanged?.Invoke();
            Thread thread = new Thread( () => action.Invoke( this, userParam ) );
            thread.Start();

            return true;
        }

        public bool IsExecuting()
        {
            lock (_lock)
            {
                return _executing;
            }
        }

        public void EndExecute()
        {
            lock (_lock)
            {
                _executing = false;
                // Raised inside the lock, on whichever thread calls EndExecute.
                ExecutionStatusChanged?.Invoke();

            }
        }

        private object _lock = new object();
        private bool _executing = false;
    }
}
