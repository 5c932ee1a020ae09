/*
 * Carries an installer status message with an optional completion percentage.
 */
namespace ZalneRa.Bootstrapper;

internal sealed record InstallerProgress(
    string Message,
    double? Percent = null);
