using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Runtime.ConstrainedExecution;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Intel.ApplicationPairing
{
  // ReSharper disable once ClassNeverInstantiated.Global
  internal sealed class BrowserUISubscription : SafeHandleZeroOrMinusOneIsInvalid
  {
    // ReSharper disable once InconsistentNaming
    private BrowserUIHandle _browserUIHandle;

    // The delegates in this structure are called back from unmanaged code.
    // We use reference to this structure to avoid unwanted GC.
    [SuppressMessage("Microsoft.Performance",
      "CA1823:AvoidUnusedPrivateFields",
      Justification = "field is required to maintain the lifetime of the delegates that will be called back")]
    // ReSharper disable once ClassWithVirtualMembersNeverInherited.Local
    // ReSharper disable once InconsistentNaming
    private BrowserUIEvents _eventInterface;

    /// <summary>
    /// Passing true makes this instance own the native handle and release it through ReleaseHandle.
    /// </summary>
    internal BrowserUISubscription() : base(true) { }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
    protected override bool ReleaseHandle()
    {
      // If the browser UI handle was never set, or is already invalid or closed, unsubscribing
      // cannot be done, so the release is reported as failed.
      if (_browserUIHandle == null
        || _browserUIHandle.IsInvalid
        || _browserUIHandle.IsClosed)
      {
        return false;
      }

      // Release succeeds only when the native unsubscribe returns NoError; any other status
      // reports failure.
      return (IapStatus.NoError == NativeMethods.IapBrowserUIUnsubscribe(_browserUIHandle, handle));
    }

    // ReSharper disable once SuggestBaseTypeForParameter
    public static BrowserUISubscription Create(BrowserUIHandle browserUIHandle,
       OnBrowseUIErrorT onError,
       OnBrowseUICanceledT onCanceled,
       OnBrowseUIServiceSelectedT onServiceSelected,
       IntPtr context)
    {
      #region Contracts

      if (browserUIHandle == null || browserUIHandle.IsInvalid)
      {
        throw new ArgumentNullException("browserUIHandle");
      }
      if (onError == null)
      {
        throw new ArgumentNullException("onError");
      }
      if (onCanceled == null)
      {
        throw new ArgumentNullException("onBrowseUICancel");
      }
      if (onServiceSelected == null)
      {
        throw new ArgumentNullException("onBrowseUIServiceSelected");
      }
      Contract.EndContractBlock();

      #endregion

      // The callbacks are copied into a fresh structure passed by reference to the native
      // subscribe call, which receives all three as non-null.
      var eventInterface = new BrowserUIEvents
      {
        OnError = onError,
        OnCanceled = onCanceled,
        OnServiceSelected = onServiceSelected
      };

      BrowserUISubscription browserUISubscription;

      IapStatus status = NativeMethods.IapBrowserUISubscribe(browserUIHandle,
        ref eventInterface, context, out browserUISubscription);

      if (status != IapStatus.NoError)
      {
        throw new IapStatusException(status);
      }
      // A NoError status alone is not trusted: a missing or invalid output handle is reported as
      // an internal error.
      if (browserUISubscription == null || browserUISubscription.IsInvalid)
      {
        throw new IapStatusException(IapStatus.Internal);
      }

      // Storing the event structure on the subscription keeps its delegates reachable for as long
      // as the handle lives, so native callbacks never reach collected delegates.
      browserUISubscription._eventInterface = eventInterface;
      // The browser UI handle is kept so ReleaseHandle can unsubscribe from it. Holding the
      // reference also keeps that handle from being released before this subscription.
      browserUISubscription._browserUIHandle = browserUIHandle;

      return browserUISubscription;
    }
  }

  internal class ResolverHandle : SafeHandleZeroOrMinusOneIsInvalid
  {
    internal ResolverHandle() : base(true) { }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
    protected override bool ReleaseHandle()
    {
      // Release succeeds only when the native resolver destroy call returns NoError.
      return (IapStatus.NoError == NativeMethods.IapResolverDestroy(handle));
    }
  }

  /// <summary>Arguments for the <see cref='SubscriptionEvents' /> ListenProgressed event.</summary>
  public class ListenerProgressEventArgs : EventArgs
  {
    internal ListenerProgressEventArgs(IapStatus status, ListenerState state)
    {
      Status = status;
      State = state;
    }

    /// <summary>
    ///   <para>
    ///     The current listen status. This property indicates that the listener is listening or has
    ///     timed out.
    ///   </para>
    /// </summary>
    public ListenerState State { get; private set; }

    /// <summary>
    ///   <para>
    ///     The status of the progression event.
    ///   </para>
    /// </summary>
    public IapStatus Status { get; private set; }

    /// <summary>This method overrides ToString.</summary>
    public override string ToString()
    {
      // The output takes the form "TypeName: Status: State".
      var builder = new StringBuilder();

      builder.Append(GetType());

      builder.Append(": ");

      builder.Append(Status);

      builder.Append(": ");

      builder.Append(State);

      return builder.ToString();
    }
  }
}
