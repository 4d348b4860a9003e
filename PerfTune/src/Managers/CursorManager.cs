using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace PerfTune.Managers
{
  /// <summary>
  /// Reference-counts wait-cursor requests, so nested start/stop pairs show one cursor until the
  /// last stop.
  /// </summary>
  internal static class CursorManager
  {
    private static object _lock = new object();
    private static int _waitCursorCount = 0;

    public static void StartWaitCursor()
    {
      lock (CursorManager._lock)
      {
        // Only the change from 0 to 1 sets the cursor. Later starts just increase the count.
        CursorManager._waitCursorCount = checked (CursorManager._waitCursorCount + 1);
        if (CursorManager._waitCursorCount != 1)
        {
          return;
        }

        CursorManager.HandleWaitCursor();
      }
    }

    public static void StopWaitCursor()
    {
      lock (CursorManager._lock)
      {
        // An unmatched stop drives the count negative, and the cursor is then not restored until
        // enough starts balance it.
        CursorManager._waitCursorCount = checked (CursorManager._waitCursorCount - 1);
        if (CursorManager._waitCursorCount != 0)
        {
          return;
        }

        CursorManager.HandleWaitCursor();
      }
    }

    private static void HandleWaitCursor()
    {
      if (Application.Current == null)
      {
        return;
      }

      // The update reads the count at the moment it runs.
      Action update = () =>
      {
        if (CursorManager._waitCursorCount > 0)
        {
          Mouse.OverrideCursor = Cursors.Wait;
        }
        else
        {
          Mouse.OverrideCursor = null;
        }
      };

      // On the UI thread the cursor changes at once, for the caller's own work; from another
      // thread the update is queued, never waited on while the lock is held.
      if (Application.Current.Dispatcher.CheckAccess())
      {
        update();
      }
      else
      {
        Application.Current.Dispatcher.BeginInvoke(update);
      }
    }
  }
}
