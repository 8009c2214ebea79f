/*
 * Checks file and assembly signatures. IsTrusted runs the Windows WinVerifyTrust API on a file
 * path. It builds a WINTRUST_FILE_INFO, wraps it in a WINTRUST_DATA, and copies the action GUID
 * and the data into unmanaged buffers owned by UnmanagedPointer. It calls the API once to verify,
 * then again with the Close state action to release the state the first call left in
 * hWVTStateData. ModuleVerification instead reads the signer certificate of an assembly's first
 * module and compares its subject and serial number with fixed values; the structs and enums
 * mirror the native layouts the API reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Thinktecture.Relay.OnPremiseConnectorService
{
    internal sealed class ModuleChecker
    {
        [DllImport("Wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Returns the status from the verify call: zero means the file passed, and any other value
        /// is the failure code. The result of the close call is discarded.
        /// </summary>
        private static uint WinVerifyTrust(string fileName)
        {
            Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 0;
            // The using blocks dispose in reverse order, so the data and GUID buffers are freed
            // before fileInfo; passing Guid.Empty leaves fileInfo with no memory of its own.
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))),
                AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))),
                AllocMethod.HGlobal))
            {
                // The constructor copies fileInfo into its own HGlobal block, which
                // wvtData.Dispose releases at the end.
                WINTRUST_DATA wvtData = new WINTRUST_DATA(fileInfo);
                IntPtr pGuid = guidPtr;
                IntPtr pWVTData = wvtDataPtr;
                IntPtr hWnd = new IntPtr(unchecked((int)0xFFFFFFFF));
                // The native function takes pointers, so the GUID and the struct are marshalled
                // into the unmanaged buffers first.
                Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
                Marshal.StructureToPtr(wvtData, pWVTData, true);
                result = WinVerifyTrust(hWnd, pGuid, pWVTData);
                // Reads the struct back so that the state handle written by the verify call is
                // kept when the action is switched to Close and the struct is copied out again.
                wvtData = (WINTRUST_DATA)Marshal.PtrToStructure(pWVTData, typeof(WINTRUST_DATA));
                wvtData.dwStateAction = StateAction.Close;
                Marshal.StructureToPtr(wvtData, pWVTData, false);
                WinVerifyTrust(hWnd, pGuid, pWVTData);
                // Frees pFileInfo; the GUID and data buffers are freed by their UnmanagedPointer
                // wrappers when the using block ends.
                wvtData.Dispose();
            }
            return result;
        }

        public static bool IsTrusted(string fileName)
        {
            // Any nonzero status, including one caused by a file that cannot be opened, gives
            // false.
            return WinVerifyTrust(fileName) == 0;
        }

        public static bool ModuleVerification(Assembly asm)
        {
            // Only the first module is inspected; GetSignerCertificate gives null for an unsigned
            // module, and that case falls through to false.
            X509Certificate certificate = asm.GetModules().First().GetSignerCertificate();
            // Both tests must hold: the subject is matched as a substring, and the serial must
            // equal an entry of CaSN_List exactly, in the hex form that GetSerialNumberString
            // returns.
            if (certificate != null && certificate.Subject.Contains(CASubject) && CaSN_List.Contains(certificate.GetSerialNumberString()))
            {
                return true;
            }
            return false;
        }

        private static readonly List<string> CaSN_List = new List<string> {
            "024FD22ED89C8823D79C2A09A4E6423F"
        };
        private static readonly string CASubject = "CN=ObroDor Computer Inc.,";
    }
    /// <summary>
    /// Sequential layout with the Unicode charset makes pcwszFilePath marshal as a pointer to a
    /// wide-character string, in the field order of the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public UInt32 cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // cbStruct holds the struct's marshalled size, which the native side reads as the size
            // field.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;
            // Only a non-empty subject GUID gets unmanaged memory, and Dispose frees it only when
            // the pointer is nonzero.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }
            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposing argument is not read; both paths free the same memory.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }
    /// <summary>
    /// pFileInfo points at a marshalled WINTRUST_FILE_INFO because dwUnionChoice is set to File.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFileInfo;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        private IntPtr pwszURLReference;
        public TrustProviderFlags dwProvFlags;
        public UIContext dwUIContext;
        public IntPtr pSignatureSettings;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = UiChoice.NoUI;
            dwUnionChoice = UnionChoice.File;
            fdwRevocationChecks = RevocationCheckFlags.None;
            // This struct owns the allocated block and Dispose must run to release it; since it is
            // a value type, every copy holds the same pointer.
            pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            dwStateAction = StateAction.Verify;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            // The flags combine by bitwise OR: 0x80 | 0x1000 gives 0x1080.
            dwProvFlags = TrustProviderFlags.RecovationCheckChainExcludeRoot | TrustProviderFlags.CacheOnlyUrlRetrieval;
            dwUIContext = UIContext.Execute;
            pSignatureSettings = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Reads the file info back to free any subject GUID it holds, then destroys the
            // marshalled copy, which releases its path string, before the block itself is freed.
            if (dwUnionChoice == UnionChoice.File)
            {
                WINTRUST_FILE_INFO info = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                info.Dispose();
                Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
            }
            Marshal.FreeHGlobal(pFileInfo);
            // Zeroing the field marks only this copy of the struct as released.
            pFileInfo = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Owns one unmanaged block and frees it with the routine that matches AllocMethod; the
    /// implicit IntPtr conversion lets it be passed straight to Marshal calls.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr m_ptr;
        private AllocMethod m_method;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_method = method;
            m_ptr = ptr;
        }

        /// <summary>
        /// The finaliser frees the block if Dispose was never called.
        /// </summary>
        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Because of the zero check and the reset, a second Dispose call frees nothing.
            if (m_ptr != IntPtr.Zero)
            {
                if (m_method == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_method == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }
                m_ptr = IntPtr.Zero;
            }
            if (disposing)
            {
                // After an explicit Dispose the finaliser has nothing left to free, so it is
                // suppressed.
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
    }

    /// <summary>
    /// Each value is copied into a WINTRUST_DATA field that the native side reads.
    /// </summary>
    internal enum RevocationCheckFlags
    {
        None = 0x00000000,
        WholeChain = 0x00000001,
    }

    internal enum StateAction
    {
        Ignore = 0x00000000,
        Verify = 0x00000001,
        Close = 0x00000002,
        AutoCache = 0x00000003,
        AutoCacheFlush = 0x00000004
    }

    /// <summary>
    /// Every value here is a single bit, so members can be OR-ed together into dwProvFlags.
    /// </summary>
    internal enum TrustProviderFlags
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
        CacheOnlyUrlRetrieval = 0x00001000,
        DisableMD2_MD4 = 0x00002000,
        MOTW = 0x00004000
    }

    internal enum UIContext
    {
        Execute = 0,
        Install = 1
    }

    internal enum UiChoice
    {
        All = 1,
        NoUI = 2,
        NoBad = 3,
        NoGood = 4
    }

    internal enum UnionChoice
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Cert = 5
    }

    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };
}
