/*
 * Decides whether a plugin file may load. The file passes only when Windows' WinVerifyTrust
 * accepts its Authenticode signature and the signer's certificate chain includes one of a set of
 * pinned thumbprints. VerifyPinned first calls SignatureIsTrusted, which marshals the file path
 * into unmanaged memory, runs the verify action, then always runs the close action on the same
 * data. VerifyPinned then reads the signer certificate from the file, builds its chain and
 * compares each chain element's thumbprint with the set. Every failure, exception and non-Windows
 * platform gives false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PririRo
{
    /// <summary>
    /// Checks a plugin file's Authenticode signature with Windows' WinVerifyTrust and pins the
    /// signer's chain to known certificate thumbprints.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private static readonly IntPtr NoWindow = new IntPtr(-1);
        private const uint UiNone = 2;
        /// <summary>
        /// Revocation is checked neither by WinVerifyTrust here nor by the chain build below.
        /// </summary>
        private const uint RevokeNone = 0;
        private const uint ChoiceFile = 1;
        private const uint StateActionVerify = 1;
        private const uint StateActionClose = 2;

        /// <summary>
        /// These two structs mirror the Win32 file-info and trust-data layouts, so their field
        /// order and types must not change. cbStruct is filled from Marshal.SizeOf so the native
        /// side can check the size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// True only when Windows trusts the file's signature and a certificate of the signer's
        /// chain has one of the allowed thumbprints. Any error, and any other platform, gives false.
        /// </summary>
        public static bool VerifyPinned(string path, HashSet<string> allowedThumbprints)
        {
            // An empty pin set would let nothing through, so it is rejected at once.
            if (!OperatingSystem.IsWindows() || allowedThumbprints.Count == 0) return false;

            try
            {
                if (!SignatureIsTrusted(path)) return false;

                // The certificate loader has no Authenticode reader, so the signed-file one stays.
#pragma warning disable SYSLIB0057
                using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // A chain that fails to build rejects the file even when a pinned certificate
                // appears in it.
                if (!chain.Build(signer)) return false;

                // The leaf, intermediate and root certificates are all compared, so pinning a root
                // accepts any file signed under that root.
                foreach (var element in chain.ChainElements)
                {
                    // Contains uses the set's own comparer. Thumbprint is upper-case hex, so
                    // lower-case pins match only when the set ignores case.
                    if (allowedThumbprints.Contains(element.Certificate.Thumbprint)) return true;
                }
                return false;
            }
            catch
            {
                // An unsigned file ends here as well, because reading a signer certificate from a
                // file with no signature throws.
                return false;
            }
        }

        private static bool SignatureIsTrusted(string path)
        {
            var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
            // The trust data holds only a pointer to the file info, so the file info is copied
            // into unmanaged memory that stays valid for both calls.
            var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = UiNone,
                    fdwRevocationChecks = RevokeNone,
                    dwUnionChoice = ChoiceFile,
                    pFile = pFile,
                    dwStateAction = StateActionVerify
                };
                // Zero means the file is trusted. Any other returned status rejects it.
                int result = WinVerifyTrust(NoWindow, GenericVerifyV2, ref data);
                // The verify call keeps state open until it is closed with the same data.
                data.dwStateAction = StateActionClose;
                // The close call's own result does not matter; it is made to release the state
                // that the verify call opened.
                WinVerifyTrust(NoWindow, GenericVerifyV2, ref data);
                return result == 0;
            }
            finally
            {
                // DestroyStructure frees the path string marshalled inside the block, so it must
                // run before the block itself is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
