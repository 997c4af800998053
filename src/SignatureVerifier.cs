/*
 * Checks a file's Authenticode signature through the native WinVerifyTrust call and, if asked,
 * checks who signed it. IsFileTrusted is the entry point. It rejects missing files, then gets the
 * raw HRESULT from VerifyEmbeddedSignature. The two "revocation status unavailable" codes are
 * counted as success. Only after that does it read the signer certificate and compare its names
 * through SubjectMatches and NameMatches. VerifyEmbeddedSignature copies the file info into
 * unmanaged memory, makes a verify call and then a close call on the same WINTRUST_DATA, and frees
 * the memory afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace UlaaUpdateAssistant
{
    // Verifies Authenticode signatures on binaries.
    // Uses the native WinVerifyTrust API (Windows only, P/Invoke).
    internal static class SignatureVerifier
    {
        #region WinVerifyTrust P/Invoke

        // WINTRUST_DATA.dwUIChoice: never show UI
        private const uint WTD_UI_NONE = 2;
        // WINTRUST_DATA.fdwRevocationChecks
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        // WINTRUST_DATA.dwUnionChoice: a single file
        private const uint WTD_CHOICE_FILE = 1;
        // WINTRUST_DATA.dwStateAction
        private const uint WTD_STATEACTION_VERIFY = 1;
        /// <summary>
        /// This value goes into the second call so that WinVerifyTrust releases the state it kept
        /// from the verify call.
        /// </summary>
        private const uint WTD_STATEACTION_CLOSE = 2;
        // WINTRUST_DATA.dwProvFlags
        private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000040;
        private const uint WTD_SAFER_FLAG = 0x00000100;
        // Check revocation via cached CRLs only; never block waiting on the network
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

        /// <summary>
        /// IsFileTrusted compares the result against these HRESULTs. The revoked code only changes
        /// the log text, while the two revocation-unavailable codes are reset to success.
        /// </summary>
        private const int CERT_E_REVOKED = unchecked((int)0x800B010C);
        private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);
        private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);

        // WinVerifyTrust action: generic Authenticode verification (WINTRUST_ACTION_GENERIC_VERIFY_V2)
        private static readonly Guid GenericVerifyV2 =
            new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The Unicode charset plus LPWStr marshal the path as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// cbStruct is filled from Marshal.SizeOf, so it always matches the marshalled size of this
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pInfoUnion;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// The HRESULT comes back directly, and 0 means the signature verified.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        #endregion

        // True when the value equals the expected name (so neither "Google IncX" nor
        // "Google Inc Other" matches "Google Inc").
        internal static bool NameMatches(string value, string expected)
        {
            // Only the value is trimmed, so expected must already be trimmed. For example, "
            // google llc " matches "Google LLC" because the comparison is ordinal and ignores
            // case.
            value = value.Trim();
            return value.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        // Ensures the file has a valid Authenticode signature (and, when provided,
        // that the signing certificate's subject matches expectedSignerSubject).
        public static bool IsFileTrusted(string filePath, string expectedSignerSubject)
        {
            // Null, empty or nonexistent paths fail here, before any native call is made.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Program.Log("Signature check failed: file not found - " + filePath);
                return false;
            }

            int hr = VerifyEmbeddedSignature(filePath);

            // Revocation infrastructure being unavailable is common on locked-down networks;
            // the signature itself is still valid, so only treat hard failures as fatal.
            if (hr == CRYPT_E_NO_REVOCATION_CHECK || hr == CRYPT_E_REVOCATION_OFFLINE)
            {
                Program.Log($"Signature revocation status unavailable for '{filePath}' (0x{hr:X8}); signature itself is valid.");
                // Setting hr to zero lets the code go on to the failure test and the subject check
                // as if verification fully passed.
                hr = 0;
            }

            // Any other nonzero HRESULT rejects the file, CERT_E_REVOKED included.
            if (hr != 0)
            {
                Program.Log($"Signature check failed for '{filePath}': WinVerifyTrust returned 0x{hr:X8}" +
                    (hr == CERT_E_REVOKED ? " (certificate revoked)" : string.Empty));
                return false;
            }

            // With no expected subject, a valid signature alone reaches the return true at the
            // end.
            if (!string.IsNullOrEmpty(expectedSignerSubject))
            {
                // If the certificate cannot be read or built, the file is reported as untrusted
                // instead of throwing to the caller.
                try
                {
                    using X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                    if (!SubjectMatches(cert, expectedSignerSubject))
                    {
                        Program.Log($"Signature check failed for '{filePath}': unexpected signer '{cert.Subject}'");
                        return false;
                    }
                    Program.Log($"Signature verified for '{filePath}' (signer: {cert.Subject})");
                }
                catch (Exception ex)
                {
                    Program.Log("Signature check failed for '" + filePath + "': cannot read signer certificate - " + ex.Message);
                    return false;
                }
            }

            return true;
        }

        // Accepts a match on either the certificate's simple name (e.g. "Google LLC") or the
        // value of any O= field in the Subject, so certificate renewals that keep the same
        // subject keep working.
        private static bool SubjectMatches(X509Certificate2 cert, string expected)
        {
            // The simple name is checked first, so a match there skips parsing the full
            // distinguished name.
            if (NameMatches(cert.GetNameInfo(X509NameType.SimpleName, false), expected))
            {
                return true;
            }

            // UseNewLines puts each relative name on its own line. Trim removes any leftover
            // carriage return, and a token like O="Name, Inc." becomes Name, Inc. once the prefix
            // and quotes are stripped.
            foreach (string part in cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n'))
            {
                string token = part.Trim();
                // A line starting with OU= does not count, because its second character is U and
                // not =.
                if (token.StartsWith("O=", StringComparison.OrdinalIgnoreCase) &&
                    NameMatches(token.Substring(2).Trim('"'), expected))
                {
                    return true;
                }
            }

            return false;
        }

        private static int VerifyEmbeddedSignature(string filePath)
        {
            // Only the path identifies the file; no handle and no known subject GUID are supplied.
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // pInfoUnion is a raw pointer, so the file info needs its own native buffer, including
            // the marshalled copy of the path string.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                // fDeleteOld is false because the newly allocated buffer holds nothing to free
                // yet.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                // The revocation settings check every certificate in the chain but skip the root
                // and use cached retrieval only. Offline or unchecked results are then tolerated
                // by IsFileTrusted.
                WINTRUST_DATA winTrustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pInfoUnion = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT | WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL,
                    dwUIContext = 0,
                    pSignatureSettings = IntPtr.Zero
                };

                Guid action = GenericVerifyV2;
                // Only this verify result is returned; the result of the close call is ignored.
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref winTrustData);

                // Always release WinVerifyTrust state data
                winTrustData.dwStateAction = WTD_STATEACTION_CLOSE;
                // The close call reuses winTrustData because hWVTStateData still holds the handle
                // filled in by the verify call.
                WinVerifyTrust(IntPtr.Zero, ref action, ref winTrustData);

                return result;
            }
            finally
            {
                // The marshalled path string is destroyed before the buffer is freed, and the
                // finally block makes this happen even if a call throws.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                // The buffer from AllocHGlobal is released here, so nothing native outlives the
                // method.
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }
}
