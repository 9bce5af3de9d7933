/*
 * Checks that a file carries a valid Authenticode signature whose signer is Microsoft.
 * WinVerifyTrust verifies the file under the generic verify policy, and a second call with the
 * close action releases the verification state. The signer certificate's subject is then searched
 * for the Microsoft organisation. Every failure, whether an error code, a wrong signer or an
 * exception, is logged and yields false.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PelraRel {
    /// Het installatieprogramma van de browser. Is die niet van
    /// Microsoft, dan installeert de launcher het niet.
    internal static class Handtekening {
        /// <summary>
        /// The fields must stay in this order with sequential layout, because WinVerifyTrust reads
        /// them by position and uses cbStruct to tell which fields are present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WintrustData { public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
                 public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
                 public IntPtr pFile;
                 public uint dwStateAction;
                 public IntPtr hWVTStateData, pwszURLReference;
                 public uint dwProvFlags, dwUIContext;
                 public IntPtr pSignatureSettings; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WintrustFileInfo { public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
                 public IntPtr hFile, pgKnownSubject; }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actie, ref WintrustData data);

        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        const uint ActieControleer = 1, ActieSluit = 2,
                   UiGeen = 2, RevocationGeen = 0, VakBestand = 1,
                   AlleenCacheUrls = 0x1000; // alleen URL's uit de cache ophalen

        public static bool VanMicrosoft(string pad) {
            var bestand = new WintrustFileInfo {
                cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)),
                pcwszFilePath = pad };
            // pFile must point to unmanaged memory, so the file info is copied to a block that the
            // finally below frees.
            IntPtr bestandPtr = Marshal.AllocHGlobal(Marshal.SizeOf(bestand));
            try {
                Marshal.StructureToPtr(bestand, bestandPtr, false);
                var data = new WintrustData {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData)),
                    dwUIChoice = UiGeen,
                    fdwRevocationChecks = RevocationGeen,
                    dwUnionChoice = VakBestand,
                    pFile = bestandPtr,
                    dwStateAction = ActieControleer,
                    dwProvFlags = AlleenCacheUrls
                };
                // Zero means the signature chain was accepted; any other value is logged in hex
                // below.
                int uitkomst = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);

                // The close call needs the hWVTStateData that the first call wrote into data, so
                // it reuses a copy of that struct with only the action changed. It runs before the
                // result is checked, so the state is released on failure too.
                var sluit = data;
                sluit.dwStateAction = ActieSluit;
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref sluit);

                if (uitkomst != 0) {
                    Log.Schrijf("handtekening: WinVerifyTrust 0x" + uitkomst.ToString("X8"));
                    return false;
                }
                // Een geldige handtekening is niet genoeg: de ondertekenaar
                // moet Microsoft Corporation zijn.
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(pad));
                // The subject is split on commas and trimmed, and one part must equal the
                // organisation exactly, e.g. "CN=Microsoft Corporation, O=Microsoft Corporation"
                // matches on its second part.
                bool microsoft = cert.Subject.Split(',').Select(x => x.Trim()).Contains("O=Microsoft Corporation");
                if (!microsoft) Log.Schrijf("handtekening: ondertekenaar " + cert.Subject);
                return microsoft;
            } catch (Exception e) {
                Log.Schrijf("handtekening: " + e.GetType().Name);
                return false;
            } finally {
                // This frees the unmanaged path string that StructureToPtr allocated, before the
                // block itself is freed.
                Marshal.DestroyStructure(bestandPtr, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(bestandPtr);
            }
        }
    }
}
