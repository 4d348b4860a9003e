/*
 * Supplies the fixed values and starting structures for the WinVerifyTrust calls that
 * SoftwareTrustVerification makes. These are the invalid handle passed as the window, the action
 * GUID, and factory methods that fill WinVerifyTrustFileInfo and WinVerifyTrustData with their
 * sizes and settings. The caller must still set the file info's FilePath and the data's
 * UnionPointer before the call.
 */
namespace SoftwareUpdateLib.TrustVerification
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Class to keep track of common initialization scenarios for WinVerifyTrust structures.
    /// </summary>
    internal class WinVerifyTrustTypes
    {
        /// <summary>
        /// A constant that indicates that a value is the invalid handle value.
        /// </summary>
        public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Guid is a value type, so the property hands out copies and callers cannot change the
        /// stored value through it.
        /// </summary>
        private static Guid winTrustActionGenericVerifyV2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Gets a Guid for the GenericVerifyV2 action used by WinVerifyTrust.
        /// </summary>
        public static Guid WinTrustActionGenericVerifyV2
        {
            get
            {
                return winTrustActionGenericVerifyV2;
            }
        }

        /// <summary>
        /// Creates a WinVerifyTrustFileInfo structure with consistent initialization.
        /// </summary>
        /// <returns>
        /// A WinVerifyTrustFileInfo structure.
        /// </returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        public static WinVerifyTrustFileInfo CreateWinTrustFileInfo()
        {
            WinVerifyTrustFileInfo wintrustFileInfo = new WinVerifyTrustFileInfo();

            // StructSize is the marshalled size, which depends on pointer width; WinVerifyTrust
            // reads this field to interpret the structure.
            wintrustFileInfo.StructSize = (uint)Marshal.SizeOf(typeof(WinVerifyTrustFileInfo));
            // All pointers start at zero; the caller must set FilePath before the structure is
            // used.
            wintrustFileInfo.FilePath = IntPtr.Zero;
            wintrustFileInfo.FileHandle = IntPtr.Zero;
            wintrustFileInfo.SubjectType = IntPtr.Zero;

            return wintrustFileInfo;
        }

        /// <summary>
        /// Creates a WinVerifyTrustData structure with consistent initialization for normal authenticode file verification.
        /// </summary>
        /// <returns>
        /// A WinVerifyTrustData structure.
        /// </returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        public static WinVerifyTrustData CreateWinTrustDataForFileVerification()
        {
            WinVerifyTrustData wintrustData = new WinVerifyTrustData();
            // StructSize follows the same rule: it must be the marshalled size of this structure
            // for the current process.
            wintrustData.StructSize = (uint)Marshal.SizeOf(typeof(WinVerifyTrustData));
            wintrustData.PolicyCallbackData = IntPtr.Zero;
            wintrustData.SubjInterfacePkg = IntPtr.Zero;
            wintrustData.UserInterfaceChoice = WinVerifyTrustDataUiChoice.None;
            // These settings request revocation checking across the whole chain, show no UI and
            // select the file union choice. The file choice matches the WinVerifyTrustFileInfo
            // that the caller points UnionPointer at.
            wintrustData.RevocationChecks = WinVerifyTrustDataRevocationChecks.WholeChain;
            wintrustData.UnionChoice = WinVerifyTrustDataChoice.File;
            wintrustData.UnionPointer = IntPtr.Zero;
            // With the Ignore state action no state handle is kept between calls, so nothing needs
            // to be closed afterwards.
            wintrustData.StateAction = WinVerifyTrustDataStateAction.Ignore;
            wintrustData.StateData = IntPtr.Zero;
            wintrustData.UrlReference = null;
            wintrustData.ProviderFlags = WinVerifyTrustDataProviderFlags.SaferFlag;
            wintrustData.UserInterfaceContext = WinVerifyTrustDataUiContext.Execute;

            return wintrustData;
        }
    }
}
