using System.Windows.Threading;


using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

using Microsoft.Win32;

using MelneRia.ViewModels;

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
