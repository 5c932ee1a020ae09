/*
 * Holds the signing switch and the accepted signer thumbprints used by package validation.
 */
namespace ZalneRa.Bootstrapper;

internal static class ReleaseSigningPolicy
{
    public static readonly bool RequireSignedReleaseArtifacts = false;

    public static readonly string[] TrustedSignerThumbprints = [];
}
