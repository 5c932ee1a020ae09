/*
 * Checks that a file carries a valid Authenticode signature from one of a given set of certificate
 * thumbprints, and throws InvalidOperationException on any failure. The public entry point first
 * normalizes the allowed thumbprints, then asks WinVerifyTrust to validate the file's signature,
 * and only after that reads the signer certificate and compares its normalized thumbprint with the
 * allowed set. The WinVerifyTrust call needs hand-built native structures: a file-info block
 * copied into unmanaged memory and a trust-data block that points at it, which must be freed after
 * the call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalneRa.Bootstrapper;

internal static class AuthenticodeSignatureVerifier
{
    public static void ValidateTrustedSignature(
        string filePath,
        IReadOnlyCollection<string> trustedThumbprints)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Allowed thumbprints are normalized the same way as the signer's, so spacing and letter
        // case don't matter; blank entries are dropped and duplicates merge in the set, e.g. "ab
        // 12" and "AB12" become one entry.
        var normalizedThumbprints = trustedThumbprints
            .Select(NormalizeThumbprint)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty or all-blank list fails before the file is touched, so no file can pass without
        // a pinned signer.
        if (normalizedThumbprints.Count == 0)
        {
            throw new InvalidOperationException("Release signing is required, but no trusted signer thumbprints are configured.");
        }

        // Windows validates the signature first; the thumbprint check below then only decides
        // which signer is accepted.
        ValidateWinTrustSignature(filePath);

        // The certificate wrapper is disposed when the method ends; a file without an embedded
        // signer fails inside LoadSignerCertificate.
        using var signerCertificate = LoadSignerCertificate(filePath);
        var thumbprint = NormalizeThumbprint(signerCertificate.Thumbprint);
        if (!normalizedThumbprints.Contains(thumbprint))
        {
            throw new InvalidOperationException(
                $"File '{filePath}' is signed by an untrusted certificate thumbprint '{thumbprint}'.");
        }
    }

    private static X509Certificate2 LoadSignerCertificate(string filePath)
    {
        try
        {
            // Any failure while reading the embedded certificate is rethrown as
            // InvalidOperationException, with the original kept as the inner exception, matching
            // the other failures thrown here.
            return new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"File '{filePath}' does not contain a readable Authenticode signer certificate.",
                ex);
        }
    }

    /// <summary>
    /// Null or whitespace yields an empty string; otherwise spaces are removed and letters
    /// upper-cased, e.g. " 0a 1b " becomes "0A1B".
    /// </summary>
    private static string NormalizeThumbprint(string? thumbprint)
    {
        return string.IsNullOrWhiteSpace(thumbprint)
            ? string.Empty
            : thumbprint.Replace(" ", string.Empty, StringComparison.Ordinal)
                .Trim()
                .ToUpperInvariant();
    }

    private static void ValidateWinTrustSignature(string filePath)
    {
        // The WinTrustData constructor copies this object into unmanaged memory and owns that
        // allocation until Dispose.
        var fileInfo = new WinTrustFileInfo(filePath);
        var trustData = new WinTrustData(fileInfo);

        try
        {
            // A zero window handle and the None UI choice keep verification silent; any nonzero
            // status counts as failure and is reported as eight hex digits.
            var status = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref trustData);
            if (status != 0)
            {
                throw new InvalidOperationException(
                    $"File '{filePath}' failed Authenticode validation with WinVerifyTrust status 0x{status:X8}.");
            }
        }
        finally
        {
            // Runs even when verification throws, so the unmanaged file-info copy is always
            // released.
            trustData.Dispose();
        }
    }

    /// <summary>
    /// Action identifier passed to WinVerifyTrust to select the verification policy it applies.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The action id and the trust data are passed by reference, matching the native pointer
    /// parameters.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(nint hwnd, in Guid actionId, ref WinTrustData trustData);

    /// <summary>
    /// Each enum below defines only the single value this code sets in WinTrustData.
    /// </summary>
    [Flags]
    private enum WinTrustProviderFlags : uint
    {
        CacheOnlyUrlRetrieval = 0x00000004
    }

    private enum WinTrustRevocationChecks : uint
    {
        None = 0x00000000
    }

    private enum WinTrustStateAction : uint
    {
        Ignore = 0x00000000
    }

    private enum WinTrustUiChoice : uint
    {
        None = 0x00000002
    }

    private enum WinTrustUiContext : uint
    {
        Execute = 0x00000000
    }

    private enum WinTrustUnionChoice : uint
    {
        File = 0x00000001
    }

    /// <summary>
    /// Sequential layout keeps the field order of the native file-info structure; the first field
    /// holds the marshalled size, and the handle and subject fields stay zero, so the file is
    /// identified by its path alone.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustFileInfo
    {
        private readonly uint _structSize =
            (uint)Marshal.SizeOf<WinTrustFileInfo>();
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        private readonly IntPtr _fileHandle = IntPtr.Zero;
        private readonly IntPtr _knownSubject = IntPtr.Zero;

        public WinTrustFileInfo(string filePath)
        {
            FilePath = filePath;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData : IDisposable
    {
        /// <summary>
        /// Field order mirrors the native trust-data layout and must not change; every field is set
        /// once in the constructor.
        /// </summary>
        private readonly uint _structSize;
        private readonly IntPtr _policyCallbackData;
        private readonly IntPtr _sipClientData;
        private readonly WinTrustUiChoice _uiChoice;
        private readonly WinTrustRevocationChecks _revocationChecks;
        private readonly WinTrustUnionChoice _unionChoice;
        private readonly IntPtr _fileInfoPointer;
        private readonly WinTrustStateAction _stateAction;
        private readonly IntPtr _stateData;
        private readonly IntPtr _urlReference;
        private readonly WinTrustProviderFlags _providerFlags;
        private readonly WinTrustUiContext _uiContext;
        private readonly IntPtr _signatureSettings;

        public WinTrustData(WinTrustFileInfo fileInfo)
        {
            // The size field lets Windows tell which layout of the structure it was given.
            _structSize = (uint)Marshal.SizeOf<WinTrustData>();
            _policyCallbackData = IntPtr.Zero;
            _sipClientData = IntPtr.Zero;
            _uiChoice = WinTrustUiChoice.None;
            // Revocation checking is not requested.
            _revocationChecks = WinTrustRevocationChecks.None;
            _unionChoice = WinTrustUnionChoice.File;
            // Fresh unmanaged memory sized for the file-info layout; StructureToPtr also allocates
            // the path as a separate native string, and fDeleteOld is false because the new block
            // holds nothing to free.
            _fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, _fileInfoPointer, fDeleteOld: false);
            _stateAction = WinTrustStateAction.Ignore;
            _stateData = IntPtr.Zero;
            _urlReference = IntPtr.Zero;
            _providerFlags = WinTrustProviderFlags.CacheOnlyUrlRetrieval;
            _uiContext = WinTrustUiContext.Execute;
            _signatureSettings = IntPtr.Zero;
        }

        public void Dispose()
        {
            // A default-constructed WinTrustData has a zero pointer, so Dispose does nothing for
            // it.
            if (_fileInfoPointer == IntPtr.Zero)
            {
                return;
            }

            // DestroyStructure frees the marshalled path string before the block itself is
            // released.
            Marshal.DestroyStructure<WinTrustFileInfo>(_fileInfoPointer);
            Marshal.FreeCoTaskMem(_fileInfoPointer);
        }
    }
}
