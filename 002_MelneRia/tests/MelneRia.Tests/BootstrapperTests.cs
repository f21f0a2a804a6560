/*
 * Drives the bootstrapper through Burn, which loads a fresh BA in its own AppDomain for each case
 * and plays the engine. The tests then check the engine calls it recorded, the variables, the
 * registry and the InstallManager state. They write to the real HKLM and HKCU hives. Keeping them
 * in one class makes xUnit run them one after another instead of in parallel.
 */
using System;
using System.IO;
using System.Linq;
using MelneRia.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace MelneRia.Tests
{
    /// <summary>
    /// The BA's engine-side rules, called back in Burn's order. One class: its tests share the registry.
    /// </summary>
    public class BootstrapperTests
    {
        const string Package = Burn.Package;
        const string Settings = @"SOFTWARE\Obtavia\ObtaviaDesktop2\InstallerSettings";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The high bit is set, so the value is negative as an int and Hresult.Succeeded reports
        /// failure.
        /// </summary>
        const int InstallFailure = unchecked((int)0x80070643);

        /// <summary>
        /// Packs the parts into 16-bit fields, major at the top and the lowest field zero:
        /// Version(2, 2, 21) is 0x0002000200150000.
        /// </summary>
        static long Version(int major, int minor, int build) => ((long)major << 48) | ((long)minor << 32) | ((long)build << 16);

        [Fact]
        public void PlanningCompleteAppliesOnlyASucceededPlan()
        {
            var burn = Burn.Load(Display.Full, LaunchAction.Install);
            // Without startup, Run never ran, so Detect was never requested; a successful plan
            // makes the BA request Apply and nothing else.
            burn.PlanComplete();
            Assert.Equal(new[] { "Apply" }, burn.Calls);

            // With startup, Run detects and plans by itself. The failing plan is not applied, and
            // with no display the dispatcher is shut down, so Quit carries the failure code. The
            // wait is bounded so a stuck BA fails the test instead of hanging it.
            var failed = Burn.Load(Display.None, LaunchAction.Install, startup: true, planStatus: InstallFailure);
            Assert.True(failed.WaitForQuit(TimeSpan.FromSeconds(30)));
            Assert.Equal(new[] { "Detect", "Plan Install", "Quit " + InstallFailure }, failed.Calls);
        }

        [Fact]
        public void DetectionSetsTheMode()
        {
            // A present package with no related bundle means uninstall; a related bundle's
            // operation picks the other modes.
            var modes = new[]
            {
                (PackageState.Absent, (RelatedOperation?)null, InstallMode.Install),
                (PackageState.Present, null, InstallMode.Uninstall),
                (PackageState.Present, RelatedOperation.MajorUpgrade, InstallMode.Upgrade),
                (PackageState.Present, RelatedOperation.Downgrade, InstallMode.Downgrade),
                (PackageState.Present, RelatedOperation.Repair, InstallMode.Repair),
                (PackageState.Present, RelatedOperation.Remove, InstallMode.Uninstall),
            };
            foreach (var (state, related, mode) in modes)
            {
                var burn = Burn.Load(Display.Full, LaunchAction.Install);
                burn.Detect(state, related, Version(3, 0, 5));
                Assert.Equal(mode, burn.Mode);
                // Handling detection makes no engine calls.
                Assert.Empty(burn.Calls);
            }
        }

        [Fact]
        public void UpgradeFrom2_2_20Or21CleansTheOldUninstallEntry()
        {
            var burn = Burn.Load(Display.Full, LaunchAction.Install);
            // A unique temp folder holding an app subfolder. InstallLocation points at the
            // subfolder, yet the test expects the whole folder above it to be removed.
            var oldFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(oldFolder, "app"));
            burn.SetValue("HKLM", Uninstall + @"\{OLD-2-2-21}", "DisplayName", "サイボウズ Desktop Next");
            burn.SetValue("HKLM", Uninstall + @"\{OLD-2-2-21}", "DisplayVersion", "2.2.21.7");
            burn.SetValue("HKLM", Uninstall + @"\{OLD-2-2-21}", "InstallLocation", Path.Combine(oldFolder, "app"));
            burn.SetValue("HKLM", Uninstall + @"\{OLD-2-2-22}", "DisplayName", "サイボウズ Desktop Next");
            burn.SetValue("HKLM", Uninstall + @"\{OLD-2-2-22}", "DisplayVersion", "2.2.22.1");

            // The related version is 2.2.21, so only the entry whose DisplayVersion starts 2.2.21
            // is cleaned; the 2.2.22 entry stays.
            burn.Detect(PackageState.Present, RelatedOperation.MajorUpgrade, Version(2, 2, 21));
            // The cleanup happens when apply completes.
            burn.ApplyComplete(0);

            Assert.Equal(InstallMode.Upgrade, burn.Mode);
            Assert.False(burn.Exists("HKLM", Uninstall + @"\{OLD-2-2-21}"));
            Assert.False(Directory.Exists(oldFolder));
            Assert.True(burn.Exists("HKLM", Uninstall + @"\{OLD-2-2-22}"));
        }

        [Fact]
        public void SilentInstallRunsFromDetectToItsResultAndKeepsTheArguments()
        {
            var burn = Burn.Load(Display.None, LaunchAction.Install,
                "/log install.log URL=https://obtavia.example/login \"Obtavia_NewDesktop_Shared_2Updater=C:/Program Files/updater.exe\" Quiet=yes", startup: true);

            Assert.True(burn.WaitForQuit(TimeSpan.FromSeconds(30)));
            Assert.Equal(new[] { "Detect", "Plan Install", "Apply", "Quit 0" }, burn.Calls);
            Assert.Equal("https://obtavia.example/login", burn.Variable("URL"));
            Assert.Equal("C:/Program Files/updater.exe", burn.Variable("Obtavia_NewDesktop_Shared_2Updater"));
            // Quiet does not become an engine variable.
            Assert.Null(burn.Variable("Quiet"));
            Assert.Equal("https://obtavia.example/login", burn.Value("HKCU", Settings, "URL"));
            // A name that starts with the shared-process prefix is split: the prefix becomes a
            // subkey and the rest becomes the value name, so the whole name is not stored under
            // Settings (next line).
            Assert.Equal("C:/Program Files/updater.exe", burn.Value("HKCU", Settings + @"\Obtavia_NewDesktop_Shared_2", "Updater"));
            Assert.Null(burn.Value("HKCU", Settings, "Obtavia_NewDesktop_Shared_2Updater"));
        }

        [Fact]
        public void ApplyTakesThePolicyArgumentAndAnArgumentNamedAfterASharedProcess()
        {
            // The quoted "/policy true" switch makes the BA skip the EULA. An Updater pair without
            // the shared-process prefix is stored directly under Settings.
            var burn = Burn.Load(Display.Full, LaunchAction.Install, "\"/policy true\" \"Updater=C:/Program Files/updater.exe\"");

            burn.Detect(PackageState.Absent);
            burn.PlanAndApply(0);

            Assert.True(burn.SkipsEula);
            Assert.Equal("C:/Program Files/updater.exe", burn.Value("HKCU", Settings, "Updater"));
        }

        [Fact]
        public void FailedApplyRemovesTheSettings()
        {
            var burn = Burn.Load(Display.None, LaunchAction.Install, "URL=https://obtavia.example/login");

            burn.Detect(PackageState.Absent);
            burn.PlanAndApply(InstallFailure);

            Assert.Equal(InstallFailure, burn.Result);
            // A failed apply keeps the failure code as the result and deletes the settings key it
            // wrote.
            Assert.False(burn.Exists("HKCU", Settings));
        }

        [Fact]
        public void APackageAskingForARestartLeavesTheRunOnceEntry()
        {
            const string runOnce = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
            var burn = Burn.Load(Display.Full, LaunchAction.Install);
            // A value already there means the RunOnce key exists before the package completes.
            burn.SetValue("HKCU", runOnce, "Other", "other.exe");

            burn.ExecutePackageComplete("NetFx48", ApplyRestart.RestartRequired);

            // On RestartRequired the BA adds a RunOnce value named after the package, with a
            // non-empty command.
            Assert.False(string.IsNullOrEmpty(burn.Value("HKCU", runOnce, Package) as string));
        }

        [Fact]
        public void CancelDuringProgressIsAnsweredWithCancel()
        {
            var burn = Burn.Load(Display.Full, LaunchAction.Install);
            Assert.NotEqual(Result.Cancel, burn.ExecuteProgress(10));
            burn.Cancel();
            // After Cancel, the next progress callback answers Cancel.
            Assert.Equal(Result.Cancel, burn.ExecuteProgress(20));
        }

        [Fact]
        public void MissingLocalSourceIsDownloaded()
        {
            var burn = Burn.Load(Display.Full, LaunchAction.Install);
            var present = Path.GetTempFileName();
            // A download is asked for only when the local file is missing and a download URL is
            // given; the two lines below each break one of these conditions.
            Assert.Equal(Result.Download, burn.ResolveSource(present + ".missing", "https://obtavia.example/ObtaviaDesktop2.msi"));
            Assert.NotEqual(Result.Download, burn.ResolveSource(present, "https://obtavia.example/ObtaviaDesktop2.msi"));
            Assert.NotEqual(Result.Download, burn.ResolveSource(present + ".missing", ""));
            File.Delete(present);
        }
    }
}
