/*
 * Checks that a file carries a valid Authenticode signature from an approved publisher.
 * WinVerifyTrust verifies the file and keeps its state handle. VerifySigner then reads the signer
 * chains from that state and requires a signer whose first certificate has an approved subject,
 * followed later in the same chain by a certificate with an approved thumbprint. The state must
 * then be released by a second WinVerifyTrust call with the close action. The private classes and
 * structs copy the native layouts field by field, so their field order and types set the offsets
 * of the fields that are read.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using log4net;
using FuelPump.Services.Config;

namespace FuelPump.Helpers
{
    public class SignatureValidator
    {
        #region embedded signatures

        /// <summary>
        /// WinVerifyTrust returns zero on success; any other value counts as failure.
        /// </summary>
        static int ERROR_SUCCESS = 0;

        /// <summary>
        /// Subjects are compared with X509Certificate2.Subject by exact string equality, so
        /// quoting, spacing and field order must match the text .NET produces.
        /// </summary>
        static string[] authorizedSubjects = new string [] {
            "CN=\"Example Interactive, Inc.\", O=\"Example Interactive, Inc.\", L=Anytown, S=Somestate, C=US",
            "CN=Example Services LLC, OU=Software Services, O=Example Services LLC, L=Othertown, S=Otherstate, C=US"
        };

        /// <summary>
        /// Entries are compared with X509Certificate2.Thumbprint, which is uppercase hexadecimal,
        /// so they must be uppercase too.
        /// </summary>
        static string[] authorizedRootCA = new string [] {
            // DigiCert SHA1 Assured ID Root CA
            "0563B8630D62D75ABBC8AB1E4BDFB5A899B24D43",
            // DigiCert Assured ID Root CA
            "4EB6D578499B1CCF5F581EAD56BE3D9B6744A5E5"
        };

        /// <summary>
        /// The GUID is marshalled as a pointer to the action ID, and the WinTrustData class is
        /// passed by reference as a pointer to its fields.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx
        static extern int WinVerifyTrust(
            [In] IntPtr hwnd,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] WinTrustData pWVTData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388210(v=vs.85).aspx
        private class WinTrustFileInfo
        {
            /// <summary>
            /// The native API reads the structure's own size from this first field.
            /// </summary>
            uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            /// <summary>
            /// CharSet.Unicode marshals the path as a wide-character string.
            /// </summary>
            string pcwszFilePath;
            IntPtr hFile = IntPtr.Zero;
            IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string file)
            {
                this.pcwszFilePath = file;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388211(v=vs.85).aspx
        private struct CRYPT_PROVIDER_CERT
        {
            /// <summary>
            /// Only cbStruct and pCert are read. The other fields are there so that pCert and the
            /// struct size match the native layout, and each bool field marshals as a 4-byte BOOL.
            /// </summary>
            public int cbStruct;
            public IntPtr pCert;
            bool fCommercial;
            bool fTrustedRoot;
            bool fSelfSigned;
            bool fTestCert;
            int dwRevokedReason;
            int dwConfidence;
            int dwError;
            IntPtr pTrustListContext;
            bool fTrustListSignerCert;
            IntPtr pCtlContext;
            int dwCtlError;
            bool fIsCyclic;
            IntPtr pChainElement;
        }

        [StructLayout(LayoutKind.Sequential)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388227(v=vs.85).aspx
        private struct CRYPT_PROVIDER_DATA
        {
            /// <summary>
            /// Only csSigners is read; the fields before it fix its offset.
            /// </summary>
            int cbStruct;
            IntPtr pWintrustData;
            bool fOpenedFile;
            IntPtr hWndParent;
            IntPtr pgActionID;
            IntPtr hProv;
            int dwError;
            int dwRegSecuritySettings;
            int dwRegPolicySettings;
            IntPtr psPfns;
            int cdwTrustStepErrors;
            IntPtr padwTrustStepErrors;
            int chStores;
            IntPtr pahStores;
            int dwEncoding;
            IntPtr hMsg;
            public int csSigners;
            IntPtr pasSigners;
            int csProvPrivData;
            IntPtr pasProvPrivData;
            int dwSubjectChoice;
            IntPtr pPDSip;
            IntPtr pszUsageOID;
            bool fRecallWithState;
            System.Runtime.InteropServices.ComTypes.FILETIME sftSystemTime;
            IntPtr pszCTLSignerUsageOID;
            int dwProvFlags;
            int dwFinalError;
            IntPtr pRequestUsage;
            int dwTrustPubSettings;
            int dwUIStateFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388228(v=vs.85).aspx
        private struct CRYPT_PROVIDER_SGNR
        {
            int cbStruct;
            System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            /// <summary>
            /// Only csCertChain is read from this struct, and the earlier fields fix its offset.
            /// </summary>
            public int csCertChain;
            IntPtr pasCertChain;
            int dwSignerType;
            IntPtr psSigner;
            int dwError;
            int csCounterSigners;
            IntPtr pasCounterSigners;
            IntPtr pChainContext;
        }


        /// <summary>
        /// Turns the state handle left by the verify call into a pointer to the provider data.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388230(v=vs.85).aspx
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        /// <summary>
        /// Called with fCounterSigner false and index 0, it returns primary signer idxSigner, not a
        /// counter-signer.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388231(v=vs.85).aspx
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData,
        int idxSigner, bool fCounterSigner, int idxCounterSigner);

        /// <summary>
        /// Index 0 is the signer's own certificate, and higher indexes move along its chain.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Auto, SetLastError = true)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388223(v=vs.85).aspx
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert);

        [StructLayout(LayoutKind.Sequential)]
        // https://msdn.microsoft.com/en-us/library/windows/desktop/aa388216(v=vs.85).aspx
        private class WinTrustData
        {
            uint cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
            IntPtr pPolicyCallbackData = IntPtr.Zero;
            IntPtr pSIPClientData = IntPtr.Zero;
            /// <summary>
            /// No user interface is shown during verification.
            /// </summary>
            uint dwUIChoice = (uint)VerificationOptions.WTD_UI_NONE;
            uint fdwRevocationChecks = (uint)RevocationOptions.WTD_REVOKE_WHOLECHAIN;
            uint dwUnionChoice = (uint)UnionOptions.WTD_CHOICE_FILE;
            IntPtr pFile;
            /// <summary>
            /// The first call uses the verify action, so WinVerifyTrust keeps its state in
            /// hWVTStateData. VerifyEmbeddedSignature switches this to the close action for the
            /// second call.
            /// </summary>
            public uint dwStateAction = (uint)ActionOptions.WTD_STATEACTION_VERIFY;
            /// <summary>
            /// WinVerifyTrust fills in this handle, and VerifySigner reads it.
            /// </summary>
            public IntPtr hWVTStateData = IntPtr.Zero;
            IntPtr pwszURLReference = IntPtr.Zero;
            uint dwProvFlags = (uint)ReturnFlags.WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT;
            uint dwUIContext;

            public WinTrustData(string file)
            {
                WinTrustFileInfo fileInfo = new WinTrustFileInfo(file);
                // WinVerifyTrust reads the file information through this unmanaged copy. The false
                // argument is used because the newly allocated block holds no earlier structure to
                // free.
                this.pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, this.pFile, false);
            }

            ~WinTrustData()
            {
                // The block and its copy of the path are freed only when the object is finalized,
                // so the object must stay reachable until the close call has run.
                Marshal.DestroyStructure(this.pFile, typeof(WinTrustFileInfo));
                Marshal.FreeCoTaskMem(this.pFile);
            }
        }


        /*
         * Verifies embedded signatures by calling the Win32 Function 'WinVerifyTrust'
         * Returns true if the signature was authenticated and the signer is authorized
         * Returns false if the signature is invalid or the signer is not authorized
         */
        public static bool VerifyEmbeddedSignature(string sourceFile)
        {
            // Passing -1 as the window handle tells WinVerifyTrust there is no interactive user.
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

            // Set action ID to WINTRUST_ACTION_GENERIC_VERIFY_V2
            Guid actionID = new Guid(0x00aac56b, unchecked((short)0xcd44), 0x11d0, 0x8c, 0xc2, 0x00,
                0xc0, 0x4f, 0xc2, 0x95, 0xee);

            // Create and populate WINTRUST_DATA structure
            WinTrustData wintrustdata = new WinTrustData(sourceFile);

            // The signer is checked only if the signature itself verified, and the &&
            // short-circuit skips the check otherwise.
            bool retval = WinVerifyTrust(INVALID_HANDLE_VALUE, actionID, wintrustdata) == ERROR_SUCCESS;
            if (retval)
                retval = VerifySigner(wintrustdata);

            // close verification handle created with WinVerifyTruest
            wintrustdata.dwStateAction = (uint)ActionOptions.WTD_STATEACTION_CLOSE;
            // Closing happens whether the signer check passed or failed, and it releases the state
            // opened by the first call.
            WinVerifyTrust(IntPtr.Zero, actionID, wintrustdata);

            return retval;
        }


        // Verifies authenticity of the signer's cert and its CA by calling the helpers of WinTrust
        // Returns true if the signer cert matches the authroized cert
        private static bool VerifySigner(WinTrustData data)
        {
            // WinTrust helper function to obtain signer info
            IntPtr ptrProv = WTHelperProvDataFromStateData(data.hWVTStateData);

            // obtain CRYPT_PROVIDER_DATA struct; contains signer info
            CRYPT_PROVIDER_DATA provData = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(
                ptrProv, typeof(CRYPT_PROVIDER_DATA));

            // iterate through certificate chains
            for (int i = 0; i < provData.csSigners; i++)
            {
                // WinTrust helper function to obtain signer info
                IntPtr ptrSigner = WTHelperGetProvSignerFromChain(ptrProv, i,
                    false, 0);

                // obtain CRYPT_PROVIDER_SGNR which contains certificate chain info
                CRYPT_PROVIDER_SGNR provSigner = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(
                    ptrSigner, typeof(CRYPT_PROVIDER_SGNR));

                // A signer with an empty chain fails the whole check at once, even if a later
                // signer could pass.
                if (provSigner.csCertChain <= 0)
                    return false;

                // WinTrust helper function to obtain cert info
                IntPtr ptrCert = WTHelperGetProvCertFromChain(ptrSigner, 0);

                // obtain CRYPT_PROVIDER_CERT structure which contains the X509 cert
                CRYPT_PROVIDER_CERT provCert = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(
                    ptrCert, typeof(CRYPT_PROVIDER_CERT));

                // Index 0 of the chain is the signer's own certificate, and it is the only one
                // whose subject is checked.
                X509Certificate2 signerCert = new X509Certificate2(provCert.pCert);
                // If the subject does not match, the loop moves on to the next signer instead of
                // failing.
                if (VerifyHelper(signerCert.Subject, authorizedSubjects)){
                    // The loop starts at 1, so the signer's own certificate is never matched
                    // against the root list. For a chain of leaf, intermediate and root, it checks
                    // indexes 1 and 2.
                    for (int j = 1; j < provSigner.csCertChain; j++){

                        ptrCert = WTHelperGetProvCertFromChain(ptrSigner, j);
                        provCert = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(
                        ptrCert, typeof(CRYPT_PROVIDER_CERT));
   
                        // check if CA cert matches an authorized CA cert
                        X509Certificate2 signerCA = new X509Certificate2(provCert.pCert);

                        // The first approved thumbprint anywhere after the leaf is enough to pass.
                        if (VerifyHelper(signerCA.Thumbprint, authorizedRootCA)){
                            return true;
                        }
                    }
                }
            }
            // This is reached when no signer passed both checks, including when csSigners is zero.
            return false; 
        }


        /// <summary>
        /// A linear, case-sensitive exact match; a null certInfo never matches.
        /// </summary>
        private static bool VerifyHelper(string certInfo, string[] authorized)
        {
            for (int i = 0; i < authorized.Length; i++){
                if (authorized[i].Equals(certInfo))
                    return true;
            }
            return false;
        }

        #endregion
    }
}
