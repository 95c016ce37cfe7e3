using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MELVINIX.Common.Helpers;

/// <summary>
/// Verifies embedded Authenticode (digital) code signatures using WinVerifyTrust and
/// identifies the signer by its CERTIFICATE CHAIN rather than by any one certificate.
///
/// Matching requires BOTH:
///   1. at least one non-leaf certificate (intermediate or root) hash in common with the
///      reference identity, and
///   2. an equal leaf Common Name.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AuthenticodeHelper
{
    /// <summary>
    /// Leaf Common Names of the known publisher. Used only for an informational warning,
    /// never as a matching criterion.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CyviNorPublisherCommonNames = new[]
    {
        "CyviNor, INC",
    };

    // WINTRUST_ACTION_GENERIC_VERIFY_V2 ({00AAC56B-CD44-11d0-8CC2-00C04FC295EE})
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// These values mirror wintrust.h and must keep their native numbers.
    /// </summary>
    private const uint WtdUiNone = 2;         // No UI
    private const uint WtdRevokeNone = 0;     // No revocation check (no network IO)
    private const uint WtdChoiceFile = 1;     // A file path is supplied
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdSaferFlag = 0x100;  // WTD_SAFER_FLAG

    // Layouts follow wintrust.h WINTRUST_FILE_INFO and WINTRUST_DATA field-for-field.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        /// <summary>
        /// Must equal the marshalled size; WinVerifyTrust checks it against the structure layout it
        /// expects.
        /// </summary>
        public uint CbStruct;
        public string PszFilePath;
        public nint HFile;
        public nint PgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint CbStruct;
        public nint PPolicyCallbackData;
        public nint PSipClientData;
        public uint DwUiChoice;
        public uint FdwRevocationChecks;
        public uint DwUnionChoice;
        /// <summary>
        /// Needs an unmanaged address, which is why the file info is copied into AllocHGlobal
        /// memory.
        /// </summary>
        public nint PFile; // WINTRUST_FILE_INFO* — union member selected by dwUnionChoice
        public uint DwStateAction;
        public nint HWvtStateData;
        public nint PwszUrlReference;
        public uint DwProvFlags;
        public uint DwUiContext;
        public nint PSignatureSettings;
    }

    /// <summary>
    /// PreserveSig returns the raw status code; a failed verification is never turned into an
    /// exception.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [PreserveSig]
    private static extern uint WinVerifyTrust(
        nint hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionId,
        ref WinTrustData pWvtData);

    /// <summary>
    /// Determines whether the given binary carries an embedded signature that chains to
    /// a certificate with the given identity.
    /// Returns false when the file has no embedded signature, the signature fails
    /// verification, or the certificates do not match.
    /// </summary>
    public static bool IsSignedBySameSigner(string filePath, SignerIdentity referenceIdentity, ILogger logger = null)
    {
        // A null or missing filePath is not thrown here; TryGetSignerIdentity returns false for
        // it.
        if (referenceIdentity == null)
            throw new ArgumentNullException(nameof(referenceIdentity));

        if (!TryGetSignerIdentity(filePath, out SignerIdentity candidateIdentity, logger))
        {
            return false;
        }

        return IdentitiesMatch(candidateIdentity, referenceIdentity, filePath, logger);
    }

    /// <summary>
    /// Same-signer rule over two already-resolved identities:
    /// at least one non-leaf chain hash in common AND an equal leaf Common Name.
    /// </summary>
    internal static bool IdentitiesMatch(SignerIdentity candidateIdentity, SignerIdentity referenceIdentity, string filePathForLogging, ILogger logger)
    {
        if (candidateIdentity is null)
        {
            return false;
        }

        // 1. The candidate chains to at least one non-leaf certificate (intermediate or
        //    root) of the reference signer. The leaf certificate itself is excluded so a
        //    renewed leaf under the same CA is still recognized.
        bool hasCommonChainCertificate = candidateIdentity.NonLeafCertificateHashes
            .Any(candidateHash => referenceIdentity.NonLeafCertificateHashes
                .Contains(candidateHash, StringComparer.OrdinalIgnoreCase));
        if (!hasCommonChainCertificate)
        {
            logger?.LogWarning("Signer verification failed for {FilePath}: certificate chain shares no certificate with the reference signer", filePathForLogging);
            return false;
        }

        // 2. Signer name check, against the LEAF Common Name.
        bool commonNameMatches = string.Equals(
            candidateIdentity.LeafCommonName,
            referenceIdentity.LeafCommonName,
            StringComparison.OrdinalIgnoreCase);
        if (!commonNameMatches)
        {
            logger?.LogWarning("Signer verification failed for {FilePath}: signer name does not match the reference signer", filePathForLogging);
            return false;
        }

        // Informational only: warn when the leaf CN is outside the known publisher names.
        bool isKnownPublisherName = CyviNorPublisherCommonNames
            .Any(expectedName => string.Equals(
                candidateIdentity.LeafCommonName,
                expectedName,
                StringComparison.OrdinalIgnoreCase));
        // This check only logs; the result is already true.
        if (!isKnownPublisherName)
        {
            logger?.LogWarning("Signer for {FilePath} matched the reference signer but is not in the expected publisher name list - confirm this is an intentional signer change", filePathForLogging);
        }

        return true;
    }

    /// <summary>
    /// Resolves the embedded signer Common Name and certificate-chain hashes, provided
    /// WinVerifyTrust trusts the embedded signature.
    /// </summary>
    public static bool TryGetSignerIdentity(string filePath, out SignerIdentity identity, ILogger logger = null)
    {
        // identity stays null on every path that returns false.
        identity = null;

        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                logger?.LogWarning("Cannot resolve signer identity for {FilePath}: file does not exist or path invalid", filePath);
                return false;
            }

            // A file with no embedded signature or a tampered one fails WinVerifyTrust.
            uint trustResult = VerifyEmbeddedSignatureIsTrusted(filePath);
            // Only 0 means trusted. An unsigned file, a bad signature or an untrusted root all
            // give non-zero and stop here.
            if (trustResult != 0)
            {
                logger?.LogWarning("Cannot resolve signer identity for {FilePath}: WinVerifyTrust returned 0x{Result:X8}", filePath, trustResult);
                return false;
            }

            using X509Certificate signingCertificate = X509Certificate.CreateFromSignedFile(filePath);
            using X509Certificate2 certificate = new(signingCertificate);

            string commonName = GetSubjectCommonName(certificate);
            if (commonName is null)
            {
                logger?.LogWarning("Cannot resolve signer identity for {FilePath}: certificate has no Subject Common Name", filePath);
                return false;
            }

            // Hash every NON-leaf certificate in the signature chain.
            IReadOnlyCollection<string> nonLeafCertificateHashes = GetNonLeafCertificateHashes(filePath, certificate);
            // A chain that stops at the leaf, such as a self-signed certificate, gives zero hashes
            // and can never match.
            if (nonLeafCertificateHashes.Count == 0)
            {
                logger?.LogWarning("Cannot resolve signer identity for {FilePath}: certificate chain has no certificate above the leaf (self-signed or unanchored)", filePath);
                return false;
            }

            identity = new SignerIdentity(commonName, nonLeafCertificateHashes);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, such as one from certificate parsing or chain building, turns into
            // false with a warning.
            logger?.LogWarning(ex, "Cannot resolve signer identity for {FilePath}: unexpected error", filePath);
            identity = null;
            return false;
        }
    }

    /// <summary>
    /// SHA-256 hashes of all non-leaf certificates in the chain built for the signing
    /// certificate, using the file's own embedded certificates and no revocation checks
    /// or certificate downloads.
    /// </summary>
    private static IReadOnlyCollection<string> GetNonLeafCertificateHashes(string filePath, X509Certificate2 leafCertificate)
    {
        // Loads every certificate embedded in the signed file
        X509Certificate2Collection embeddedCollection = [];
        try
        {
            // Import loads every certificate in the signature's PKCS#7 blob, so intermediates
            // shipped in the file can be used below.
            embeddedCollection.Import(filePath);

            using X509Chain chain = new();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // Time validity is assessed by WinVerifyTrust beforehand.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                                                  | X509VerificationFlags.IgnoreCtlNotTimeValid;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.ExtraStore.AddRange(embeddedCollection);

            // The Build result is discarded. Even when it is false, ChainElements holds the
            // certificates that could be linked, and their hashes are still used.
            _ = chain.Build(leafCertificate);

            // ChainElements[0] is the leaf; every following element is a non-leaf
            // certificate (intermediate or root). Identify them by SHA-256 thumbprint.
            List<string> nonLeafHashes = new List<string>(Math.Max(0, chain.ChainElements.Count - 1));
            for (int chainElementIndex = 1; chainElementIndex < chain.ChainElements.Count; chainElementIndex++)
            {
                byte[] rawHash = chain.ChainElements[chainElementIndex].Certificate.GetCertHash(HashAlgorithmName.SHA256);
                // 32 SHA-256 bytes become 64 upper-case hex characters.
                nonLeafHashes.Add(Convert.ToHexString(rawHash));
            }

            return nonLeafHashes;
        }
        finally
        {
            // The collection's certificates are disposed one by one because the collection itself
            // is not disposable.
            foreach (X509Certificate2 embeddedCertificate in embeddedCollection)
            {
                embeddedCertificate.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads the DN attribute whose OID is 2.5.4.3 (Subject Common Name).
    /// </summary>
    private static string GetSubjectCommonName(X509Certificate2 certificate)
    {
        // Returns the first CN in this enumeration order. A multi-valued RDN makes
        // GetSingleElementType throw, which the caller turns into false.
        foreach (X500RelativeDistinguishedName rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames(true))
        {
            if (rdn.GetSingleElementType().Value == "2.5.4.3")
            {
                return rdn.GetSingleElementValue();
            }
        }

        return null;
    }

    /// <summary>
    /// WinVerifyTrust against the file's embedded signature.
    /// A VERIFY call is followed by a CLOSE call with the same WINTRUST_DATA to release
    /// the verification state.
    /// Returns 0 when the signature is trusted, a WinVerifyTrust error code otherwise.
    /// </summary>
    private static uint VerifyEmbeddedSignatureIsTrusted(string filePath)
    {
        WinTrustFileInfo fileInformation = new()
        {
            CbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            PszFilePath = filePath,
            HFile = nint.Zero,
            PgKnownSubject = nint.Zero,
        };

        // The memory is freed in the finally block on every path.
        nint unmanagedFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        WinTrustData trustData = new()
        {
            CbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
            PPolicyCallbackData = nint.Zero,
            PSipClientData = nint.Zero,
            DwUiChoice = WtdUiNone,
            FdwRevocationChecks = WtdRevokeNone,
            DwUnionChoice = WtdChoiceFile,
            PFile = unmanagedFileInfo,
            DwStateAction = WtdStateActionVerify,
            HWvtStateData = nint.Zero,
            PwszUrlReference = nint.Zero,
            DwProvFlags = WtdSaferFlag,
            DwUiContext = 0,
            PSignatureSettings = nint.Zero,
        };

        bool closeVerificationState = false;
        bool pinnedFileInfo = false;
        try
        {
            // StructureToPtr makes a native copy of PszFilePath, and DestroyStructure must free
            // it. The flag ensures that only happens once a copy exists.
            Marshal.StructureToPtr(fileInformation, unmanagedFileInfo, fDeleteOld: false);
            pinnedFileInfo = true;

            // A handle of -1 tells WinVerifyTrust there is no interactive user, so no UI can
            // appear.
            uint verificationResult = WinVerifyTrust(new nint(-1), WintrustActionGenericVerifyV2, ref trustData);
            // Set only after the call returns; if the P/Invoke itself throws, no CLOSE is sent.
            closeVerificationState = true; // VERIFY issued: a state handle may now exist

            return verificationResult;
        }
        finally
        {
            // Release the wintrust verification state handle; never mask the verify result.
            if (closeVerificationState)
            {
                try
                {
                    // The same trustData is reused because VERIFY stored its state handle in
                    // HWvtStateData.
                    trustData.DwStateAction = WtdStateActionClose;
                    _ = WinVerifyTrust(new nint(-1), WintrustActionGenericVerifyV2, ref trustData);
                }
                catch { /* close failure only leaks a small state object */ }
            }

            if (pinnedFileInfo)
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(unmanagedFileInfo);
            }

            // Runs last, after DestroyStructure has released the string copy inside this block.
            Marshal.FreeHGlobal(unmanagedFileInfo);
        }
    }
}
