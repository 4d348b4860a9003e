/*
 * Decides whether a file on disk is acceptable as trusted software. The constructor turns raw
 * certificate bytes into X509Certificate2 objects and keeps only those that pass Verify.
 * VerifyFileSignature checks the file's Authenticode signature through WinVerifyTrust via
 * INativeMethods. VerifyFileTrustChain builds the chain of the file's signing certificate and
 * accepts the file only if a chain element equals a kept certificate. Both public methods use only
 * the stream's Name, and both turn any exception into false after tracing it.
 */
namespace SoftwareUpdateLib.TrustVerification
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// A class that allows for the verification of software against 
    /// a set of trusted certificates. Software which is not signed or 
    /// fails verification (i.e. has been tampered with, or is signed with a 
    /// certificate whose chain holds no trusted certificate) is rejected.
    /// </summary>
    internal class SoftwareTrustVerification
    {
        /// <summary>
        /// Holds the certificates that passed Verify in the constructor; the list is only read
        /// after construction, when chain elements are compared against it.
        /// </summary>
        private readonly List<X509Certificate2> trustedCertificatesData = new List<X509Certificate2>();
        /// <summary>
        /// Native calls go through the interface, and this class always uses NativeMethods.
        /// </summary>
        private readonly INativeMethods nativeMethods = new NativeMethods();

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareTrustVerification"/> class.
        /// </summary>
        /// <param name="trustedCertificatesData">
        /// Collection of trusted certificate byte streams to use when verifying software.
        /// </param>
        public SoftwareTrustVerification(IEnumerable<byte[]> trustedCertificatesData)
        {
            // A null collection is accepted and leaves the list empty, which makes
            // VerifyFileTrustChain accept every file.
            if (null != trustedCertificatesData)
            {
                // The count is taken before the loop so the final check can tell "nothing was
                // provided" apart from "everything was rejected".
                int enumeratedTrustedCertificatesCollectionCount = trustedCertificatesData.Count();
                foreach (byte[] selectedCertificate in trustedCertificatesData)
                {
                    // A single null entry aborts construction with ArgumentException, even if
                    // every other entry is valid.
                    if (null == selectedCertificate)
                    {
                        throw new ArgumentException("Certificate data must be non-null", "trustedCertificatesData");
                    }

                    X509Certificate2 computedCertificate = null;

                    try
                    {
                        // Bytes that don't parse as a certificate also abort construction, with
                        // the parser's exception wrapped as the inner exception.
                        computedCertificate = new X509Certificate2(selectedCertificate);
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException("Provided certificate data must represent valid certificates", "trustedCertificatesData", e);
                    }

                    // Verify validates the certificate's own chain against the machine's policy. A
                    // certificate that fails is only traced and skipped, not treated as an error
                    // by itself.
                    if (!computedCertificate.Verify())
                    {
                        Trace.WriteLine(string.Format("Could not verify trusted cert {0} - It can not be considered as trusted", computedCertificate.FriendlyName));
                    }
                    else
                    {
                        this.trustedCertificatesData.Add(computedCertificate);
                    }
                }

                // For example, if three entries are supplied and all fail Verify, the list count
                // is 0 while the enumerated count is 3, so construction throws. If zero entries
                // are supplied, nothing is thrown and the list stays empty.
                if (this.trustedCertificatesData.Count == 0 && enumeratedTrustedCertificatesCollectionCount > 0)
                {
                    throw new ArgumentException("All provided certificate data failed certificate verification", "trustedCertificatesData");
                }
            }
        }

        /// <summary>
        /// Verifies that a file has a valid chain of trust with a certificate and certificate chain
        /// matching one that is provided in the constructor.
        /// </summary>
        /// <param name="fileStream">
        /// FileStream to the file to verify.
        /// </param>
        /// <returns>
        /// True if the file's signature is successfully verified against the certificate chain, false if
        /// the file is either unsigned or fails certificate verification.
        /// </returns>
        public bool VerifyFileTrustChain(FileStream fileStream)
        {
            // The null check sits outside the try, so a null stream throws ArgumentNullException
            // instead of returning false.
            if (null == fileStream)
            {
                throw new ArgumentNullException("fileStream");
            }

            // Allow all through if there are no provided certificates to check against
            if (trustedCertificatesData.Count == 0)
            {
                return true;
            }

            try
            {
                // Only the file path is used; the stream is neither read nor closed. This method
                // does not call WinVerifyTrust, so a caller that needs both the signature and the
                // chain checked must also call VerifyFileSignature.
                bool returnValue = VerifyCertificateChain(fileStream.Name);
                if (!returnValue)
                {
                    Trace.WriteLine(string.Format("Signature verified, but required trust chain could not be verified on file {0}", fileStream.Name));
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                // VerifyCertificateChain catches its own exceptions, so this catch handles
                // failures outside that call, such as reading fileStream.Name.
                Trace.WriteLine(string.Format("Exception caught while attempting to verify file {0} - assuming verification failure", fileStream.Name));
                Trace.WriteLine(exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Verifies the digital signature embedded in a file.
        /// </summary>
        /// <param name="fileStream">
        /// FileStream to the file to verify.
        /// </param>
        /// <returns>
        /// True if the file signature can be verified, false if verification fails
        /// or if the file is unsigned.
        /// </returns>
        public bool VerifyFileSignature(FileStream fileStream)
        {
            if (null == fileStream)
            {
                throw new ArgumentNullException("fileStream");
            }

            try
            {
                // Returns true only when WinVerifyTrust reports Success. This check does not
                // depend on the trusted certificate list, so it applies even when that list is
                // empty.
                bool returnValue = VerifyDigitalSignature(fileStream.Name);
                if (!returnValue)
                {
                    Trace.WriteLine(string.Format("Signature verification failed on file {0}", fileStream.Name));
                    return false;
                }

                return true;
            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("Exception caught while attempting to verify file {0} - assuming verification failure", fileStream.Name));
                Trace.WriteLine(exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Verifies the chain of trust for a file which is signed.
        /// </summary>
        /// <param name="filePath">
        /// File path to the file to verify.
        /// </param>
        /// <returns>
        /// True if the file verification can be made against the provided certificate collection, false otherwise.
        /// </returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        private bool VerifyCertificateChain(string filePath)
        {
            bool returnValue;
            try
            {
                // Re-runs Verify on every kept certificate at call time. A certificate that was
                // valid at construction but fails now, for example because it has expired, no
                // longer counts toward this check.
                IEnumerable<X509Certificate2> trustedCertificatesEnumerator = trustedCertificatesData.Where(v => v.Verify());

                if (trustedCertificatesEnumerator.Count() == 0)
                {
                    Trace.WriteLine("There are no verifiable trusted certificates available - assuming verification failure");
                    return false;
                }

                // CreateFromSignedFile reads the signer certificate from the file's Authenticode
                // signature and throws for an unsigned file; the catch below turns that into
                // false.
                X509Certificate2 fileCertificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));

                // The signer certificate must itself pass Verify before its chain is examined.
                if (!fileCertificate.Verify())
                {
                    Trace.WriteLine(string.Format("File certificate could not be verified on {0} - assuming verification failure", filePath));
                    return false;
                }

                // The first element of the built chain is the signer itself, so a signer that is
                // itself in the trusted list is accepted.
                X509Chain chain = new X509Chain();
                chain.Build(fileCertificate);
                bool chainVerified = false;
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    // Contains relies on X509Certificate equality, which compares issuer and
                    // serial number rather than object identity. That is what lets certificates in
                    // a freshly built chain match the ones loaded in the constructor.
                    if (trustedCertificatesData.Contains(element.Certificate))
                    {
                        Trace.WriteLine(string.Format("Trusted certificate '{0}' found in certificate chain", element.Certificate.ToString()));
                        chainVerified = true;
                        break;
                    }
                }

                // For example, with a chain of signer, then intermediate, then root, and only the
                // intermediate trusted, the loop matches at the second element and the result is
                // true.
                returnValue = chainVerified;
            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("Exception caught while attempting to verify certificate chain information for file {0} - assuming verification failure", filePath));
                Trace.WriteLine(exp.ToString());
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Verifies the digital signature embedded in a file.
        /// </summary>
        /// <param name="filePath">
        /// File path to test.
        /// </param>
        /// <returns>
        /// True if the file signature can be verified, false if verification fails
        /// or if the file is unsigned.
        /// </returns>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "Encapsulated by trusted code")]
        private bool VerifyDigitalSignature(string filePath)
        {
            bool returnValue;
            IntPtr winTrustDataPtr = IntPtr.Zero;
            IntPtr wintrustfileinfoPtr = IntPtr.Zero;
            try
            {
                // Both structures come pre-filled from WinVerifyTrustTypes: the file union choice,
                // whole-chain revocation checks and no UI.
                WinVerifyTrustData wintrustData = WinVerifyTrustTypes.CreateWinTrustDataForFileVerification();
                WinVerifyTrustFileInfo wintrustFileInfo = WinVerifyTrustTypes.CreateWinTrustFileInfo();

                // The path is copied to unmanaged memory as platform characters. It must outlive
                // the native call, which is why it is freed only in the finally block.
                wintrustfileinfoPtr = Marshal.StringToCoTaskMemAuto(filePath);

                wintrustFileInfo.FilePath = wintrustfileinfoPtr;
                // This block holds the copy of the WinVerifyTrustFileInfo structure that the data
                // structure's UnionPointer refers to during the call.
                winTrustDataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinVerifyTrustFileInfo)));

                Marshal.StructureToPtr(wintrustFileInfo, winTrustDataPtr, false);

                wintrustData.UnionPointer = winTrustDataPtr;

                // CallWinVerifyTrust marshals wintrustData itself. The window handle passed is
                // InvalidHandleValue, and the action is the generic verify action from
                // WinVerifyTrustTypes.
                WinVerifyTrustReturn hr = this.nativeMethods.CallWinVerifyTrust(WinVerifyTrustTypes.InvalidHandleValue, WinVerifyTrustTypes.WinTrustActionGenericVerifyV2, wintrustData);

                // Any result other than Success, including every error code, maps to false.
                returnValue = WinVerifyTrustReturn.Success == hr;
            }
            catch (Exception exp)
            {
                Trace.WriteLine(string.Format("Exception caught verifying file integrity: {0}", exp.ToString()));
                returnValue = false;
            }
            finally
            {
                // Both blocks are freed after the call whatever happened; the zero checks cover an
                // exception thrown before either allocation.
                if (IntPtr.Zero != winTrustDataPtr)
                {
                    Marshal.FreeCoTaskMem(winTrustDataPtr);
                }

                if (IntPtr.Zero != wintrustfileinfoPtr)
                {
                    Marshal.FreeCoTaskMem(wintrustfileinfoPtr);
                }
            }

            return returnValue;
        }
    }
}
