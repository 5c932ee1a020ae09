/*
 * Names the two runs the bootstrapper can do: install-or-update, or uninstall.
 */
namespace ZalneRa.Bootstrapper;

public enum BootstrapperMode
{
    InstallOrUpdate = 0,
    Uninstall = 1
}
