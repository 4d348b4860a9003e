/*
 * Wraps a native search that is registered on a browser UI. Create adds the search for an
 * application protocol and remembers the owning BrowserUIHandle, which ReleaseHandle later needs
 * in order to remove the search again.
 */
namespace Intel.ApplicationPairing
{
    using System;
    using System.Diagnostics.Contracts;
    using System.Runtime.ConstrainedExecution;
    using System.Security;
    using System.Security.Permissions;
    using Microsoft.Win32.SafeHandles;

    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    internal sealed class BrowserUISearch : SafeHandleZeroOrMinusOneIsInvalid
    {
        private BrowserUIHandle _browserUIHandle;

        internal BrowserUISearch()
            : base(true) // handle owned
        {
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // Without a live parent handle the search cannot be removed, so release reports
            // failure instead of calling native code with a closed or missing handle.
            if (null == _browserUIHandle || _browserUIHandle.IsInvalid || _browserUIHandle.IsClosed)
            {
                return false;
            }

            return IapStatus.NoError == NativeMethods.IapBrowserUIRemoveSearch(_browserUIHandle, this.handle);
        }

        public static BrowserUISearch Create(BrowserUIHandle browserUI, string applicationProtocol)
        {
            Contract.Requires<ArgumentNullException>(null != browserUI && !browserUI.IsInvalid);

            BrowserUISearch search;
            IapStatus status = NativeMethods.IapBrowserUIAddSearch(browserUI, applicationProtocol, out search);

            if (IapStatus.NoError != status)
            {
                throw new IapStatusException(status);
            }

            // A NoError status that still yields no usable handle counts as failure and is
            // reported as Internal.
            if (null == search || search.IsInvalid)
            {
                throw new IapStatusException(IapStatus.Internal);
            }

            // The parent is stored only after both checks pass.
            search._browserUIHandle = browserUI;
            return search;
        }
    }
}
