/*
 * Lists the screens the installer can show and the install, upgrade, uninstall, repair and
 * downgrade modes.
 */
namespace MelneRia.Models
{
    public enum ViewStates
    {
        StartInstall,
        StartUpgrade,
        StartUninstall,
        InProgress,
        Failed,
        Completed
    }

    public enum InstallMode
    {
        None,
        Install,
        Uninstall,
        Upgrade,
        Repair,
        Downgrade
    }

}
