/*
 * Checks whether a file's Authenticode signature is trusted through WinVerifyTrust in wintrust.dll
 * and returns its integer result, where 0 means trusted. Verify first checks a signature embedded
 * in the file. Only when that fails does it hash the file, enumerate the catalogs that contain
 * that hash, and verify the file as a member of each one until a check succeeds. Native structures
 * are built in managed code, copied to CoTaskMem buffers that the native calls point into, and
 * freed in finally blocks. Both paths request no UI and no revocation checks.
 */
using System.Runtime.InteropServices;

namespace SolleTor.Keeper.Windows;

public static class AuthenticodeTrustVerifier
{
    /// <summary>
    /// Action GUID passed to WinVerifyTrust for both the embedded and the catalog check. It is
    /// copied to a local before each call because the import takes it by ref.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    private const uint WinTrustUiNone = 2;
    private const uint WinTrustRevokeNone = 0;
    private const uint WinTrustChoiceFile = 1;
    private const uint WinTrustChoiceCatalog = 2;
    /// <summary>
    /// With the ignore state action no state handle is kept, so no closing WinVerifyTrust call is
    /// needed.
    /// </summary>
    private const uint WinTrustStateActionIgnore = 0;

    /// <summary>
    /// Field order mirrors the native trust data structure; cbStruct is filled with the marshaled
    /// size at each use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pUnion;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustCatalogInfo
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public nint pcwszCatalogFilePath;
        public nint pcwszMemberTag;
        public nint pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    /// <summary>
    /// CharSet.Unicode with ByValTStr makes the catalog path a fixed inline buffer of 260 UTF-16
    /// characters, which CryptCATCatalogInfoFromContext fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        ref Guid pgActionId,
        ref WinTrustData pWinTrustData);

    /// <summary>
    /// SetLastError on these imports is what lets Marshal.GetHRForLastWin32Error report the failing
    /// call's error.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out nint phCatAdmin, nint pgSubsystem, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(nint hFile, ref uint pcbHash, [Out] byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, ref nint phPrevCatInfo);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATCatalogInfoFromContext(nint hCatInfo, ref CatalogInfo psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    public static int Verify(string filePath)
    {
        var embeddedSignatureResult = VerifyEmbeddedSignature(filePath);
        // A failed embedded result is passed on, so a file found in no catalog reports the
        // embedded failure; e.g. an embedded nonzero result followed by a catalog result of 0
        // gives 0.
        return embeddedSignatureResult == 0 ? 0 : VerifyCatalogSignature(filePath, embeddedSignatureResult);
    }

    private static int VerifyEmbeddedSignature(string filePath)
    {
        var pFilePath = IntPtr.Zero;
        var pFileInfo = IntPtr.Zero;
        try
        {
            // The path and the file info live in CoTaskMem because pUnion must point at unmanaged
            // memory that stays valid during WinVerifyTrust.
            pFilePath = Marshal.StringToCoTaskMemUni(filePath);
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = pFilePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the block is freshly allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            var winTrustData = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WinTrustUiNone,
                fdwRevocationChecks = WinTrustRevokeNone,
                dwUnionChoice = WinTrustChoiceFile,
                pUnion = pFileInfo,
                dwStateAction = WinTrustStateActionIgnore
            };

            var actionId = WinTrustActionGenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref actionId, ref winTrustData);
        }
        finally
        {
            // Each pointer is checked because an allocation may throw before the other one is
            // made.
            if (pFileInfo != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pFileInfo);
            }

            if (pFilePath != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pFilePath);
            }
        }
    }

    private static int VerifyCatalogSignature(string filePath, int fallbackResult)
    {
        var catalogAdmin = IntPtr.Zero;
        var catalogContext = IntPtr.Zero;

        try
        {
            // Sharing read, write and delete lets the file be opened while other processes hold
            // it. The raw handle stays valid only while this stream is open, which lasts until the
            // method returns.
            using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var fileHandle = file.SafeFileHandle.DangerousGetHandle();
            if (!CryptCATAdminAcquireContext(out catalogAdmin, IntPtr.Zero, 0))
            {
                return Marshal.GetHRForLastWin32Error();
            }

            // Two-call pattern: the first call with a null buffer only reports the hash size in
            // hashLength, so a zero size means it failed and the last error is returned.
            uint hashLength = 0;
            CryptCATAdminCalcHashFromFileHandle(fileHandle, ref hashLength, null, 0);
            if (hashLength == 0)
            {
                return Marshal.GetHRForLastWin32Error();
            }

            var hash = new byte[hashLength];
            if (!CryptCATAdminCalcHashFromFileHandle(fileHandle, ref hashLength, hash, 0))
            {
                return Marshal.GetHRForLastWin32Error();
            }

            // Starts from the embedded result so that, when no catalog contains the hash, the
            // first enumeration returns zero and the caller gets the embedded failure.
            var lastResult = fallbackResult;
            while (true)
            {
                // The current context is passed back by ref so each call continues from the
                // previous catalog; a zero return ends the enumeration.
                catalogContext = CryptCATAdminEnumCatalogFromHash(catalogAdmin, hash, hashLength, 0, ref catalogContext);
                if (catalogContext == IntPtr.Zero)
                {
                    return lastResult;
                }

                var catInfo = new CatalogInfo
                {
                    cbStruct = (uint)Marshal.SizeOf<CatalogInfo>(),
                    wszCatalogFile = string.Empty
                };

                // A catalog whose info cannot be read records its error, and the loop moves on to
                // the next catalog.
                if (!CryptCATCatalogInfoFromContext(catalogContext, ref catInfo, 0))
                {
                    lastResult = Marshal.GetHRForLastWin32Error();
                    continue;
                }

                // Returning 0 on the first catalog that verifies leaves its context to be released
                // in finally; otherwise the loop continues and keeps the latest failure.
                lastResult = VerifyCatalogMember(filePath, catInfo.wszCatalogFile, hash, catalogAdmin, catalogContext);
                if (lastResult == 0)
                {
                    return 0;
                }
            }
        }
        finally
        {
            // A context still held, as after a successful match, is released before the admin
            // context it was enumerated from.
            if (catalogContext != IntPtr.Zero)
            {
                CryptCATAdminReleaseCatalogContext(catalogAdmin, catalogContext, 0);
            }

            if (catalogAdmin != IntPtr.Zero)
            {
                CryptCATAdminReleaseContext(catalogAdmin, 0);
            }
        }
    }

    private static int VerifyCatalogMember(
        string filePath,
        string catalogFilePath,
        byte[] hash,
        nint catalogAdmin,
        nint catalogContext)
    {
        nint catalogFilePathPtr = IntPtr.Zero;
        nint catalogMemberTagPtr = IntPtr.Zero;
        nint catalogMemberFilePathPtr = IntPtr.Zero;
        nint calculatedHashPtr = IntPtr.Zero;
        nint catalogInfoPtr = IntPtr.Zero;

        try
        {
            catalogFilePathPtr = Marshal.StringToCoTaskMemUni(catalogFilePath);
            // The member tag is the hash as uppercase hex, so bytes 0xAB,0x01 give "AB01". The
            // hash bytes are also copied to unmanaged memory for pbCalculatedFileHash.
            catalogMemberTagPtr = Marshal.StringToCoTaskMemUni(Convert.ToHexString(hash));
            catalogMemberFilePathPtr = Marshal.StringToCoTaskMemUni(filePath);
            calculatedHashPtr = Marshal.AllocCoTaskMem(hash.Length);
            Marshal.Copy(hash, 0, calculatedHashPtr, hash.Length);

            // Reuses the admin and catalog contexts owned by VerifyCatalogSignature, which
            // releases them; this method frees only its own buffers.
            var catalogInfo = new WinTrustCatalogInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
                pcwszCatalogFilePath = catalogFilePathPtr,
                pcwszMemberTag = catalogMemberTagPtr,
                pcwszMemberFilePath = catalogMemberFilePathPtr,
                pbCalculatedFileHash = calculatedHashPtr,
                cbCalculatedFileHash = (uint)hash.Length,
                pcCatalogContext = catalogContext,
                hCatAdmin = catalogAdmin
            };

            catalogInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustCatalogInfo>());
            Marshal.StructureToPtr(catalogInfo, catalogInfoPtr, false);

            var winTrustData = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WinTrustUiNone,
                fdwRevocationChecks = WinTrustRevokeNone,
                dwUnionChoice = WinTrustChoiceCatalog,
                pUnion = catalogInfoPtr,
                dwStateAction = WinTrustStateActionIgnore
            };

            var actionId = WinTrustActionGenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref actionId, ref winTrustData);
        }
        finally
        {
            if (catalogInfoPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(catalogInfoPtr);
            }

            if (calculatedHashPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(calculatedHashPtr);
            }

            if (catalogMemberFilePathPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(catalogMemberFilePathPtr);
            }

            if (catalogMemberTagPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(catalogMemberTagPtr);
            }

            if (catalogFilePathPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(catalogFilePathPtr);
            }
        }
    }
}
