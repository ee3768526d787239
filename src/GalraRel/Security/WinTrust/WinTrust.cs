/*
 * Checks whether a file carries a valid embedded Authenticode signature by calling WinVerifyTrust
 * with the generic verify action. VerifyEmbeddedSignature copies a WinTrustFileInfo into unmanaged
 * memory, points a WinTrustData at that block, and treats a zero return as trusted. The enums and
 * the two sequential-layout classes mirror native structures, so field order, types and values
 * must match what wintrust.dll reads.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Security.WinTrust
{
    /// <summary>
    /// Values are the native union selector codes; WinTrustData picks File, so FileInfoPtr is read
    /// as a file-info pointer.
    /// </summary>
    enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5,
    }

    enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood,
    }

    enum RevocationCheckFlags
    {
        None = 0x00000000,
        WholeChain = 0x00000001,
    }

    enum StateAction
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004,
    }

    enum TrustProviderFlags
    {
        UseIE4Trust = 0x00000001,
        NoIE4Chain = 0x00000002,
        NoPolicyUsage = 0x00000004,
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RecovationCheckChainExcludeRoot = 0x00000080,
        Safer = 0x00000100,
        HashOnly = 0x00000200,
        UseDefaultOSVerCheck = 0x00000400,
        LifetimeSigning = 0x00000800,
    }

    enum UIContext
    {
        Execute = 0,
        Install = 1,
    }

    enum AllocMethod
    {
        HGlobal,
        CoTaskMem,
    }

    /// <summary>
    /// WINTRUST_FILE_INFO: the file whose embedded signature is checked.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    class WinTrustFileInfo
    {
        /// <summary>
        /// Set to the marshaled size rather than a constant, so the native side sees a size
        /// matching the fields actually laid out.
        /// </summary>
        public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
        /// <summary>
        /// With CharSet.Unicode this marshals as a pointer to a newly allocated UTF-16 string,
        /// which must later be released with DestroyStructure.
        /// </summary>
        public string FilePath;
        public IntPtr hFile = IntPtr.Zero;
        public IntPtr pgKnownSubject = IntPtr.Zero;

        public WinTrustFileInfo(string filePath)
        {
            FilePath = filePath;
        }
    }

    /// <summary>
    /// WINTRUST_DATA: a check of one file, without UI.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    class WinTrustData
    {
        public uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
        public IntPtr PolicyCallbackData = IntPtr.Zero;
        public IntPtr SIPClientData = IntPtr.Zero;
        public UiChoice UIChoice = UiChoice.NoUI;
        public RevocationCheckFlags RevocationChecks = RevocationCheckFlags.None;
        public UnionChoice UnionChoice = UnionChoice.File;
        /// <summary>
        /// Left unset by default; the caller must point it at a marshaled WinTrustFileInfo that
        /// stays allocated for the whole call.
        /// </summary>
        public IntPtr FileInfoPtr;
        /// <summary>
        /// Ignore keeps no state handle, so no second call with Close is needed afterwards.
        /// </summary>
        public StateAction StateAction = StateAction.Ignore;
        public IntPtr StateData = IntPtr.Zero;
        public IntPtr URLReference = IntPtr.Zero;
        public TrustProviderFlags ProvFlags = TrustProviderFlags.Safer;
        public UIContext UIContext = UIContext.Execute;
    }

    static class WinTrust
    {
        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode verification of a file.
        /// </summary>
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// WinTrustData is a class, so it is passed as a pointer to its marshaled fields; the Guid
        /// is passed by pointer as well.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WinTrustData pWVTData);

        /// <summary>
        /// True only when the file carries an embedded signature that verifies and chains to a
        /// trusted root.
        /// </summary>
        internal static bool VerifyEmbeddedSignature(string fileName)
        {
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // string pointer to free.
                Marshal.StructureToPtr(new WinTrustFileInfo(fileName), fileInfo, false);
                try
                {
                    // INVALID_HANDLE_VALUE: no interactive user is asked.
                    return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, new WinTrustData { FileInfoPtr = fileInfo }) == 0;
                }
                finally
                {
                    // Reads the string pointer from the block to free it, so it must run before
                    // FreeHGlobal releases the block.
                    Marshal.DestroyStructure(fileInfo, typeof(WinTrustFileInfo));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfo);
            }
        }
    }
}
