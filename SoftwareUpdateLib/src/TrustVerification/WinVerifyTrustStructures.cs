namespace SoftwareUpdateLib.TrustVerification
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Return value of WinVerifyTrust.
    /// </summary>
    internal enum WinVerifyTrustReturn
    {
        /// <summary>
        /// The subject is trusted (ERROR_SUCCESS).
        /// </summary>
        Success = 0
    }

    /// <summary>
    /// The dwUIChoice member of WINTRUST_DATA.
    /// </summary>
    internal enum WinVerifyTrustDataUiChoice : uint
    {
        /// <summary>
        /// Display no UI (WTD_UI_NONE).
        /// </summary>
        None = 2
    }

    /// <summary>
    /// The fdwRevocationChecks member of WINTRUST_DATA.
    /// </summary>
    internal enum WinVerifyTrustDataRevocationChecks : uint
    {
        /// <summary>
        /// Revocation checking is done on the whole chain (WTD_REVOKE_WHOLECHAIN).
        /// </summary>
        WholeChain = 1
    }

    /// <summary>
    /// The dwUnionChoice member of WINTRUST_DATA.
    /// </summary>
    internal enum WinVerifyTrustDataChoice : uint
    {
        /// <summary>
        /// The union points to a WINTRUST_FILE_INFO structure (WTD_CHOICE_FILE).
        /// </summary>
        File = 1
    }

    /// <summary>
    /// The dwStateAction member of WINTRUST_DATA.
    /// </summary>
    internal enum WinVerifyTrustDataStateAction : uint
    {
        /// <summary>
        /// Ignore the hWVTStateData member (WTD_STATEACTION_IGNORE).
        /// </summary>
        Ignore = 0
    }

    /// <summary>
    /// The dwProvFlags member of WINTRUST_DATA.
    /// </summary>
    internal enum WinVerifyTrustDataProviderFlags : uint
    {
        /// <summary>
        /// WTD_SAFER_FLAG.
        /// </summary>
        SaferFlag = 0x00000100
    }

    /// <summary>
    /// The dwUIContext member of WINTRUST_DATA.
    /// </summary>
    internal enum WinVerifyTrustDataUiContext : uint
    {
        /// <summary>
        /// Use when calling WinVerifyTrust for a file that is to be run (WTD_UICONTEXT_EXECUTE).
        /// </summary>
        Execute = 0
    }

    /// <summary>
    /// The WINTRUST_FILE_INFO structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WinVerifyTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr SubjectType;
    }

    /// <summary>
    /// The WINTRUST_DATA structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WinVerifyTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SubjInterfacePkg;
        public WinVerifyTrustDataUiChoice UserInterfaceChoice;
        public WinVerifyTrustDataRevocationChecks RevocationChecks;
        public WinVerifyTrustDataChoice UnionChoice;
        public IntPtr UnionPointer;
        public WinVerifyTrustDataStateAction StateAction;
        public IntPtr StateData;
        public string UrlReference;
        public WinVerifyTrustDataProviderFlags ProviderFlags;
        public WinVerifyTrustDataUiContext UserInterfaceContext;
    }
}
