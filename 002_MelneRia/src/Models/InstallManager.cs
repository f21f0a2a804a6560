/*
 * Runs the installer's side of a WiX bootstrapper application: it listens to the engine's detect,
 * plan, apply and execute events, chooses an InstallMode from what detection reports, and exposes
 * Mode, ViewState, IsCancelled and IsRestartRequired with change notification for a bound view.
 * Detection handlers set Mode and a flag for old-version registry cleanup, and Engine.Plan is then
 * called either by DetectComplete itself when the display is not Full or through
 * Plan(InstallMode). At ApplyBegin the command line is copied into engine string variables and a
 * per-user settings registry key. At ApplyComplete the status is kept, leftover registry entries
 * are removed, and on failure the settings key is deleted again. A long list of engine events is
 * also written to the engine log at Verbose level by handlers added after the working ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using MelneRia.Utils;
using Microsoft.Win32;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace MelneRia.Models
{
    /// <summary>
    /// Holds the installer state shared across engine callbacks; the handlers run in the engine's
    /// event order, so fields set during detect (Mode, IsRemoveRunned, the 2.2.20 flag) are read
    /// later during plan and apply.
    /// </summary>
    class InstallManager: INotifyPropertyChanged
    {
        private bool _isCancelled;
        /// <summary>
        /// Set by either detect handler for the matching old versions and read only in
        /// Bootstrapper_ApplyComplete, where it triggers Remove_2_2_20_Registory after the apply
        /// has finished.
        /// </summary>
        private bool _isRemove_2_2_20_registory;
        private bool _isRestartRequired;
        /// <summary>
        /// Process names that ParseCommandLine accepts after the shared prefix; an argument named
        /// as the prefix plus one of these is stored under the bare process name.
        /// </summary>
        private string[] ObtaviaSharedRunningProcessNames = {"LConfig", "Recorder",
                                                            "Searcher", "TextParser",
                                                            "Updater", "VRemote",
                                                            "WmBrowser"};
        /// <summary>
        /// Set when a related bundle reports no operation with an Upgrade relation; it keeps
        /// Bootstrapper_DetectPackageComplete from turning a Present package into Uninstall mode.
        /// </summary>
        private bool IsRemoveRunned = false;
        private InstallMode _mode;

        private ViewStates _viewState;

        public event PropertyChangedEventHandler PropertyChanged;

        public BootstrapperApp Bootstrapper { get; set; }
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; ParseCommandLine writes it and its numbered shared
        /// subkeys, and RemoveInstallParamRegEntries deletes the whole tree after a failed apply.
        /// </summary>
        public const string SettingsRegistryKey = @"SOFTWARE\Obtavia\ObtaviaDesktop2\InstallerSettings";

        /// <summary>
        /// Receives the apply status from ApplyComplete; 0 means success, which is the same test
        /// used to choose Completed or Failed.
        /// </summary>
        public int Result { get; set; }

        /// <summary>
        /// Package id compared with the ids in detect and execute events, and also used as the
        /// value name of the RunOnce entry.
        /// </summary>
        public string TargetPackageId { get; set; }
        /// <summary>
        /// Becomes true only when ParseCommandLine sees the single argument "/policy true", which
        /// happens during ApplyBegin.
        /// </summary>
        public bool IsSkipEULA { get; private set; } = false;

        /// <summary>
        /// Wires all event handlers before TargetPackageId is assigned; this works because the
        /// engine raises no detect events until detection is started, by which time the id is set.
        /// </summary>
        public InstallManager(BootstrapperApp app)
        {
            Bootstrapper = app;

            InitEvents();

            TargetPackageId = "ObtaviaDesktop2";
        }

        /// <summary>
        /// Named handlers are attached before the logging lambdas, and multicast delegates run in
        /// subscription order, so for the same event the working handler runs first and the log
        /// line shows any Result or Mode it has already changed.
        /// </summary>
        private void InitEvents()
        {
            Bootstrapper.DetectBegin += Bootstrapper_DetectBegin;
            Bootstrapper.DetectPackageComplete += Bootstrapper_DetectPackageComplete;
            Bootstrapper.DetectRelatedBundle += Bootstrapper_DetectRelatedBundle;
            Bootstrapper.DetectComplete += Bootstrapper_DetectComplete;
            Bootstrapper.PlanPackageComplete += Bootstrapper_PlanPackageComplete;
            Bootstrapper.ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;
            Bootstrapper.ExecuteProgress += Bootstrapper_ExecuteProgress;
            Bootstrapper.ApplyBegin += Bootstrapper_ApplyBegin;
            Bootstrapper.ApplyComplete += Bootstrapper_ApplyComplete;
            Bootstrapper.DetectRelatedMsiPackage += Bootstrapper_DetectRelatedMsiPackage;
            Bootstrapper.ResolveSource += Bootstrapper_ResolveSource;

            /* Eventlogs for events handled by MBA
             */
            Bootstrapper.ApplyBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ApplyBegin, e.Result));    // https://msdn.microsoft.com/ja-jp/library/bb404198.aspx
            // The ApplyComplete log line runs after Bootstrapper_ApplyComplete, which may already
            // have shut down the dispatcher or asked the window to close.
            Bootstrapper.ApplyComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, 
                string.Format(Strings.BitText_ApplyComplete, e.Result, e.Status, e.Restart));
            Bootstrapper.ApplyPhaseCount += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ApplyPhaseCount));

            Bootstrapper.CacheAcquireBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheAquireBegin));
            Bootstrapper.CacheAcquireComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheAcquireComplete));
            Bootstrapper.CacheAcquireProgress += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheAcquireProgress));
            Bootstrapper.CacheBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheBegin));
            Bootstrapper.CacheComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheComplete));
            Bootstrapper.CachePackageBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CachePackageBegin));
            Bootstrapper.CachePackageComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CachePackageComplete));
            Bootstrapper.CacheVerifyBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheVerifyBegin));
            Bootstrapper.CacheVerifyComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_CacheVerifyComplete));

            Bootstrapper.DetectBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectBegin));
            Bootstrapper.DetectCompatiblePackage += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectCompatiblePackage, e.PackageId, e.CompatiblePackageId, e.Result));
            Bootstrapper.DetectComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectComplete, e.Status));
            Bootstrapper.DetectForwardCompatibleBundle += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectForwardCompatibleBundle, e.BundleId, e.BundleTag, e.PerMachine.ToString(),
                                                             e.RelationType.ToString(), e.Version.ToString(), e.Result));
            Bootstrapper.DetectMsiFeature += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectMsiFeature, e.PackageId, e.FeatureId));
            Bootstrapper.DetectPackageBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectPackageBegin));
            Bootstrapper.DetectPackageComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectPackageComplete, e.PackageId, e.State, e.Status));
            Bootstrapper.DetectPriorBundle += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectPriorBundle, e.BundleId, e.Result));
            Bootstrapper.DetectRelatedBundle += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectRelatedBundle, e.BundleTag, e.ProductCode,
                                                            e.Operation.ToString(), e.PerMachine.ToString(), e.RelationType.ToString(), e.Version.ToString(), e.Result));
            Bootstrapper.DetectRelatedMsiPackage += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectRelatedMsiPackage, e.PackageId, e.ProductCode, e.Operation.ToString(), e.PerMachine.ToString(),
                                                             e.Version.ToString(), e.Result));
            Bootstrapper.DetectTargetMsiPackage += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectTargetMsiPackage, e.PackageId, e.ProductCode, e.State.ToString(), e.Result));
            Bootstrapper.DetectUpdate += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectUpdate, e.Title, e.Version.ToString(), e.ContentType, e.Content, e.Summary, e.Size, e.UpdateLocation, e.Result));
            Bootstrapper.DetectUpdateBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectUpdateBegin));
            Bootstrapper.DetectUpdateComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_DetectUpdateComplete, e.Status, e.UpdateLocation));

            Bootstrapper.Elevate += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_Elevate));
            Bootstrapper.Error += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_Error));

            Bootstrapper.ExecuteBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecuteBegin, e.PackageCount, e.Result));
            Bootstrapper.ExecuteComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecuteComplete, e.Status));
            Bootstrapper.ExecuteFilesInUse += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecuteFilesInUse));
            Bootstrapper.ExecuteMsiMessage += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecuteMsiMessage, e.Message, e.MessageType, e.Result, e.PackageId, e.Data, e.DisplayParameters));
            Bootstrapper.ExecutePackageBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecutePackageBegin));
            Bootstrapper.ExecutePackageComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecutePackageComplete, e.PackageId, e.Result, e.Status));
            Bootstrapper.ExecutePatchTarget += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecutePatchTarget));
            // Runs after Bootstrapper_ExecuteProgress, so once IsCancelled is set the logged
            // Result already shows Cancel.
            Bootstrapper.ExecuteProgress += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ExecuteProgress, e.PackageId, e.ProgressPercentage, e.OverallPercentage));

            Bootstrapper.LaunchApprovedExeBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_LaunchApprovedExeBegin));
            Bootstrapper.LaunchApprovedExeComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_LaunchApprovedExeComplete));

            Bootstrapper.PlanBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanBegin));
            Bootstrapper.PlanCompatiblePackage += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanCompatiblePackage));
            Bootstrapper.PlanComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanComplete));
            Bootstrapper.PlanMsiFeature += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanMsiFeature));
            Bootstrapper.PlanPackageBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanPackageBegin, e.PackageId, e.ToString(), e.Result));
            Bootstrapper.PlanPackageComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanPackageComplete, e.PackageId, e.Execute, e.Requested, e.Rollback, e.State, e.Status));
            Bootstrapper.PlanRelatedBundle += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanRelatedBundle));
            Bootstrapper.PlanTargetMsiPackage += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_PlanTargetMsiPackage));

            Bootstrapper.Progress += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_Progress, e.Result, e.ProgressPercentage, e.OverallPercentage));

            Bootstrapper.RegisterBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_RegisterBegin, e.Result));
            Bootstrapper.RegisterComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_RegisterComplete, e.Status));
            // Logs after Bootstrapper_ResolveSource, so a missing local file with a download URL
            // shows up here as Download.
            Bootstrapper.ResolveSource += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_ResolveSource, e.PayloadId, e.PackageOrContainerId, e.LocalSource, e.DownloadSource, e.Result.ToString()));
            Bootstrapper.RestartRequired += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_RestartRequired));
            Bootstrapper.Shutdown += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_Shutdown));
            Bootstrapper.Startup += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_Startup));
            Bootstrapper.SystemShutdown += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_SystemShutdown));
            Bootstrapper.UnregisterBegin += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_UnregisterBegin));
            Bootstrapper.UnregisterComplete += (s, e) => Bootstrapper.Engine.Log(LogLevel.Verbose, string.Format(Strings.BitText_UnregisterComplete, e.Status));
        }

        /// <summary>
        /// Decides how the engine gets a payload it cannot find in the cache.
        /// </summary>
        private void Bootstrapper_ResolveSource(object sender, ResolveSourceEventArgs e)
        {

            // ローカルファイルを探して見つからなかったらダウンロードする。
            bool found = File.Exists(e.LocalSource);
            // With no local file and no download source, e.Result is left at the value the engine
            // supplied, so the engine's own default handling applies.
            if (!found && !string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Download;
            }
        }

        /// <summary>
        /// Detects a major upgrade of the target package from a 2.2 build in a fixed range and
        /// marks the old-registry cleanup for after apply.
        /// </summary>
        private void Bootstrapper_DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            if (e.Operation == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.MajorUpgrade
             && e.PackageId == TargetPackageId)
            {
                // Example: 2.2.2100 sets the flag; 2.2.2049, 2.2.2182 and 2.3.2100 do not, because
                // major, minor and both build limits must all hold.
                if (e.Version.Major == 2 && e.Version.Minor == 2 && e.Version.Build >= 2050 && e.Version.Build <= 2181)
                {
                    Bootstrapper.Engine.Log(LogLevel.Standard, "2.2.2050以上2.2.2181以下の保存データ対応版のMrgEffectoアップグレードでエラーを回避");
                    _isRemove_2_2_20_registory = true;
                }
            }
        }

        /// <summary>
        /// Handles a restart request raised by a package other than the target, such as a
        /// prerequisite, so that the installer can resume after the reboot.
        /// </summary>
        private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            // The target package's own restart request is not handled here; for the full UI it is
            // picked up from ApplyComplete's restart value instead.
            if (e.PackageId != TargetPackageId)
            {
                // RunOnce をレジストリに設定しておけばOSが次回起動時に自動で起動してくれる
                if (e.Restart == ApplyRestart.RestartRequired || e.Restart == ApplyRestart.RestartInitiated)
                {
                    // Opened for writing under HKEY_CURRENT_USER, so the value applies to the
                    // current user; Windows runs each RunOnce value once at the next logon and
                    // then removes it.
                    using (RegistryKey localKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true))
                    {
                        // Stores the full path of this running executable, so the same
                        // bootstrapper is started again after the restart.
                        localKey.SetValue(TargetPackageId, Process.GetCurrentProcess().MainModule.FileName);
                    }
                    IsRestartRequired = true;

                    // Moves the view to Completed straight away, without waiting for
                    // ApplyComplete, so the user can be offered the restart.
                    ViewState = ViewStates.Completed;
                }
            }
        }

        private void Bootstrapper_PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {

        }

        /// <summary>
        /// Sets Mode from the operation the engine plans for a related bundle; the Install case of
        /// RelatedOperation also sets Install mode here.
        /// </summary>
        private void Bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            switch (e.Operation)
            {
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Install:
                    Mode = InstallMode.Install;
                    break;
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.None:
                    // No operation together with an Upgrade relation sets Mode to None and records
                    // IsRemoveRunned, so the later package check leaves Mode at None instead of
                    // switching to Uninstall.
                    if (e.RelationType == RelationType.Upgrade)
                    {
                        Mode = InstallMode.None;
                        IsRemoveRunned = true;
                    }
                    break;
                // Major upgrade and minor update are both treated as Upgrade, and both planned as
                // LaunchAction.Install by Plan.
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.MajorUpgrade:
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.MinorUpdate:
                    Mode = InstallMode.Upgrade;

                    Bootstrapper.Engine.Log(LogLevel.Standard, "アップグレード対象のバンドルを検出");
                    Bootstrapper.Engine.Log(LogLevel.Standard, string.Format("BundleTag : {0}, ProductCode : {1}, Version : {2}", e.BundleTag, e.ProductCode, e.Version.ToString()));

                    // 2.2.20 をアンインストールすると紐付くサーバ認証用のレジストリが削除されてしまいログインできなくなるので対応N2002
                    if (e.Version.Major == 2
                     && e.Version.Minor == 2
                     && (e.Version.Build == 20 ||  e.Version.Build == 21))
                    {
                        Bootstrapper.Engine.Log(LogLevel.Standard, "2.2.20以前にアップグレードしていた場合の古いレジストリを削除するチェックONにする");
                        // Example: a related bundle at 2.2.20 or 2.2.21 sets the flag; 2.2.22 or
                        // 2.3.20 does not.
                        _isRemove_2_2_20_registory = true;
                    }
                    break;
                // Downgrade, like None, leads Plan to call no Engine.Plan at all.
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Downgrade:
                    Mode = InstallMode.Downgrade;
                    break;
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Remove:
                    Mode = InstallMode.Uninstall;
                    break;
                case Microsoft.Tools.WindowsInstallerXml.Bootstrapper.RelatedOperation.Repair:
                    Mode = InstallMode.Repair;
                    break;
                default:
                    break;
            }
        }

        private void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
        {

        }

        /// <summary>
        /// Only for displays other than Full, and only if detection succeeded, the engine is
        /// planned at once with the action from the command line; with the full UI, planning waits
        /// for Plan(InstallMode).
        /// </summary>
        private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // Hresult.Succeeded treats non-negative status values as success, so a failed detect
            // leaves the engine unplanned in every display mode.
            if (Hresult.Succeeded(e.Status)
             && Bootstrapper.Command.Display != Display.Full)
            {
                Bootstrapper.Engine.Log(LogLevel.Verbose, "Display Noneが指定された");

                // プラン実行
                Bootstrapper.Engine.Plan(Bootstrapper.Command.Action);
            }
        }

        /// <summary>
        /// Fallback mode choice from the target package's own state, used when no related bundle
        /// has already set a mode.
        /// </summary>
        private void Bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            if (e.PackageId == TargetPackageId)
            {
                // Only Mode None is handled, so any mode already set by
                // Bootstrapper_DetectRelatedBundle is kept.
                switch (Mode)
                {
                    case InstallMode.None:
                        // Example: no related bundle and target Absent gives Install; target
                        // Present gives Uninstall unless IsRemoveRunned was set, in which case
                        // Mode stays None.
                        if (e.State == PackageState.Absent)
                        {
                            Mode = InstallMode.Install;
                        }
                        else if (e.State == PackageState.Present)
                        {
                            if (!IsRemoveRunned)
                            {
                                Mode = InstallMode.Uninstall;
                            }
                        }
                        Bootstrapper.Engine.Log(LogLevel.Standard, string.Format("Installer Mode : {0}", Mode.ToString()));
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Cancellation is carried to the engine through the progress callback: once IsCancelled is
        /// true, the next progress event returns Cancel.
        /// </summary>
        private void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            if (IsCancelled)
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
            }
        }

        /// <summary>
        /// Compares the token's owner SID with its user SID as a test for elevation.
        /// </summary>
        private static bool IsElevated
        {
            get
            {
                // User Account Control (UAC) は
                // Windows Vista から導入され、それ以後の Windows OS では Administrator
                // 権限で起動したアプリケーションが UAC に関する仕様に準拠した場合、
                // 以下の様な振る舞いをします。
                // 1. アプリケーションが使う WindowsIdentity のうち、Owner と User が異なる
                // 2. 子アプリケーションが起動された場合、子アプリケーションは Medium の
                //    権限で動作する
                //
                // 振る舞い1 から以下の関数が導き出されます。
                var identity = WindowsIdentity.GetCurrent();
                return identity.Owner != identity.User;
            }
        }

        /// <summary>
        /// Checks the current Windows identity for membership in the built-in Administrators role.
        /// </summary>
        private static bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Parsing happens at apply time, so the engine variables and registry values are written
        /// only when an apply really starts.
        /// </summary>
        private void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            // 追加の引数が /policy true であれば使用許諾をスキップする
            ParseCommandLine();
        }

        /// <summary>
        /// Runs the clean-up steps after each apply, then decides from the display mode how the
        /// application ends.
        /// </summary>
        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            Result = e.Status;

            // Runs on every apply result, success or failure.
            Remove_2_1_StartupEntry();

            if (_isRemove_2_2_20_registory)
            {
                Remove_2_2_20_Registory();
            }

            // A non-zero status removes the settings key that ParseCommandLine created at
            // ApplyBegin, so a failed apply leaves no parameters behind.
            if (e.Status != 0)
            {
                RemoveInstallParamRegEntries();
            }

            // Only the full UI shows a restart request from the apply; the other display modes end
            // the application without setting IsRestartRequired.
            if (Bootstrapper.Command.Display == Display.Full)
            {
                if (e.Restart == ApplyRestart.RestartRequired)
                {
                    IsRestartRequired = true;
                }
            }
            else if (Bootstrapper.Command.Display == Display.Passive)
            {
                Bootstrapper.Engine.Log(LogLevel.Verbose, "Display : Embedded");

                // 呼び出し元に制御を戻し、MBAホストにウィンドウを閉じさせる
                BootstrapperApp.Dispatcher.BeginInvoke((Action)(() => Bootstrapper.Window.Close()));
            }
            else
            {
                // For the remaining display modes the dispatcher loop is shut down directly, which
                // ends the UI thread without closing the window first.
                BootstrapperApp.Dispatcher.InvokeShutdown();
            }

            // Set last, after any close or shutdown has been queued or started.
            ViewState = (e.Status == 0) ? ViewStates.Completed : ViewStates.Failed;
        }


        //コマンドライン引数をエンジン変数とレジストリに保存する
        private void ParseCommandLine()
        {
            // Starts as an empty array so the finally block can loop over it even if opening the
            // settings key throws.
            RegistryKey[] obtaviaSharedRegistryKeys = Enumerable.Empty<RegistryKey>().ToArray();

            RegistryKey installParamRegistryKey = null;
            try
            {
                // Opens for writing first and creates the key only when it does not exist yet.
                installParamRegistryKey = Registry.CurrentUser.OpenSubKey(SettingsRegistryKey, true);
                if (installParamRegistryKey==null)
                {
                    installParamRegistryKey = Registry.CurrentUser.CreateSubKey(SettingsRegistryKey);
                }
                #region commandLine

                if (installParamRegistryKey != null)
                {
                    // Creates or opens four shared subkeys with suffixes 1 to 4 under the settings
                    // key; their order decides which one matches first below.
                    obtaviaSharedRegistryKeys = Enumerable.Range(1, 4).Select(n => installParamRegistryKey.CreateSubKey("Obtavia_NewDesktop_Shared_" + n)).ToArray();
                }
                // Each argument is checked on its own; an argument is either a name=value pair or
                // the literal "/policy true".
                string[] args = Bootstrapper.Command.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    // The test looks for a slash anywhere in the argument, value included;
                    // arguments starting with /log or /uninstall are never stored.
                    if (args[i].Contains("/") && !args[i].StartsWith("/log") && !args[i].StartsWith("/uninstall"))
                    {
                        // Splits only at the first '=', so a value may itself contain '='; for
                        // example "a=b=c" gives name "a" and value "b=c".
                        string[] arr = args[i].Split(new char[] { '=' }, 2);
                        if (arr.Length > 1)
                        {
                            // The engine variable name is the text before '=' exactly as given,
                            // including any leading slash.
                            Bootstrapper.Engine.StringVariables[arr[0]] = arr[1];
                            if (installParamRegistryKey != null)
                            {
                                string argumentName = arr[0];
                                // Picks the first shared subkey whose name relative to the
                                // settings key is a case-insensitive prefix of the argument name,
                                // and falls back to the settings key itself.
                                var runningProcessRegKey = obtaviaSharedRegistryKeys.
                                    FirstOrDefault((r) =>
                                    {
                                        // RegistryKey.Name holds the full path, so removing the
                                        // parent's name plus one backslash leaves the subkey's
                                        // relative name.
                                        string subKeyName = r.Name.Substring(installParamRegistryKey.Name.Length + 1);
                                        bool matched = argumentName.ToLower().StartsWith(subKeyName.ToLower());
                                        if (matched)
                                        {
                                            // Changes the captured argumentName inside the lambda;
                                            // FirstOrDefault stops at the first match, so the
                                            // prefix is removed once. Example: a name made of the
                                            // prefix, "2" and "Color" matches subkey 2 and is
                                            // stored as "Color".
                                            argumentName = argumentName.Substring(subKeyName.Length);
                                        }
                                        return matched;
                                    }) ?? installParamRegistryKey;
                                // Only for arguments that matched no numbered subkey: a name
                                // equal, ignoring case, to the prefix plus a listed process name,
                                // such as the prefix plus "Updater", loses the prefix and is
                                // stored as "Updater" in the settings key.
                                if (runningProcessRegKey == installParamRegistryKey && ObtaviaSharedRunningProcessNames.Any((p) => argumentName.ToLower() == ("Obtavia_NewDesktop_Shared_" + p).ToLower()))
                                {
                                    argumentName = argumentName.Substring("Obtavia_NewDesktop_Shared_".Length);
                                }
                                // Every stored value is written as REG_SZ, replacing any earlier
                                // value with the same name.
                                runningProcessRegKey.SetValue(argumentName, arr[1], RegistryValueKind.String);
                            }
                            // A name=value argument is never also checked as "/policy true".
                            continue;
                        }
                    }
                    // Matches only one argument that holds the space, as when the pair is quoted;
                    // "/policy=true" is instead stored as a variable by the branch above.
                    if (args[i].ToLower() == "/policy true")
                    {
                        IsSkipEULA = true;
                        continue;
                    }
                }
                #endregion
            }
            finally
            {
                // Shared subkeys can only exist when the settings key opened, so they are flushed
                // and closed only inside this check.
                if (installParamRegistryKey!=null)
                {
                    installParamRegistryKey.Flush();
                    installParamRegistryKey.Close();
                    foreach (var registryKey in obtaviaSharedRegistryKeys)
                    {
                        if(registryKey != null)
                        {
                            registryKey.Flush();
                            registryKey.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the settings key and all of its shared subkeys in one call.
        /// </summary>
        private void RemoveInstallParamRegEntries()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(SettingsRegistryKey);
            }
            catch
            {
                // 存在しないkeyの削除では例外が出るので無視する
            }
        }

        // スタートアップ(Run)に ObtaviaDesktop2=exeパスの情報が残っていれば削除する
        private void Remove_2_1_StartupEntry()
        {
            // Looks in the current user's Run key; when the key cannot be opened, nothing is
            // changed.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // The value is deleted only if it exists, since DeleteValue(string) throws for a
                // missing value.
                if (key != null && key.GetValue("ObtaviaDesktop2") != null)
                {
                    key.DeleteValue("ObtaviaDesktop2");
                }
            }
        }

        /// <summary>
        /// Removes uninstall and upgrade registry entries left by 2.2.20 or 2.2.21, plus their
        /// install folder, after the new version has been applied.
        /// </summary>
        private void Remove_2_2_20_Registory()
        {
            // 対応Nos 2002

            Bootstrapper.Engine.Log(LogLevel.Standard, "アンインストール時の古いレジストリを削除開始");

            try
            {
                // 2.2.20以前のレジストリを削除する
                using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                {
                    // Writes go to HKEY_LOCAL_MACHINE; when the Uninstall key does not open, the
                    // cleanup stops without logging further.
                    if (localKey == null)
                    {
                        return;
                    }
                    Bootstrapper.Engine.Log(LogLevel.Standard, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall のサブキー名を探すループ");
                    // GetSubKeyNames returns an array of names, so deleting subkeys inside the
                    // loop does not affect the enumeration.
                    foreach (string productCode in localKey.GetSubKeyNames())
                    {
                        using (RegistryKey productKey = localKey.OpenSubKey(productCode))
                        {
                            var uninstallString = productKey.GetValue("DisplayName") as string;
                            // Only entries whose DisplayName equals this literal go on to the
                            // version check; a missing DisplayName gives null and is skipped.
                            if (uninstallString != "サイボウズ Desktop Next")
                            {
                                continue;
                            }

                            Bootstrapper.Engine.Log(LogLevel.Standard, @"↓古い？レジストリ候補が見つかった。候補一覧："  + productCode);

                            var productVersion = productKey.GetValue("DisplayVersion") as string;
                            Version oldObtaviaDesktopVarsion;
                            // A missing or unparsable DisplayVersion skips the entry.
                            if (!Version.TryParse(productVersion, out oldObtaviaDesktopVarsion))
                            {
                                continue;
                            }

                            if (oldObtaviaDesktopVarsion.Major != 2
                             || oldObtaviaDesktopVarsion.Minor != 2)
                            {
                                continue;
                            }

                            // Example: DisplayVersion "2.2.21" passes all checks, while "2.2.22"
                            // or "2.2" (Build -1) is skipped.
                            if (oldObtaviaDesktopVarsion.Build != 20 && oldObtaviaDesktopVarsion.Build != 21)
                            {
                                continue;
                            }

                            Bootstrapper.Engine.Log(LogLevel.Standard, @"古いバージョンで残ってしまった旧インストールdir検索対応 productVersion : " + oldObtaviaDesktopVarsion.ToString());

                            // Read before the key tree is deleted, because the folder is removed
                            // afterwards.
                            var installLocation = productKey.GetValue("InstallLocation") as string;

                            Bootstrapper.Engine.Log(LogLevel.Standard, "productCode : " + productCode);

                            // 2.2.20と紐づいている2つのレジストリを消す
                            localKey.DeleteSubKeyTree(productCode);
                            Bootstrapper.Engine.Log(LogLevel.Standard, @"↑の操作で削除したレジストリ: SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode);

                            // The same product code is used as a subkey name under UpgradeCodes;
                            // DeleteSubKeyTree(string) throws when that subkey is absent, and the
                            // outer catch then ends the whole scan.
                            using (RegistryKey compDataKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", true))
                            {
                                if (compDataKey != null)
                                {
                                    compDataKey.DeleteSubKeyTree(productCode);
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(installLocation))
                            {
                                // GetDirectoryName gives the parent of InstallLocation unless the
                                // path ends in a separator: "C:\a\b" gives "C:\a", while "C:\a\b\"
                                // gives "C:\a\b".
                                var folder = Path.GetDirectoryName(installLocation);
                                Bootstrapper.Engine.Log(LogLevel.Standard, @"ユーザーフォルダを消す対応 : " + folder);
                                var isFolderExist = Directory.Exists(folder);
                                if (isFolderExist)
                                {
                                    // Deletes recursively, so everything below that folder is
                                    // removed.
                                    Directory.Delete(folder, true);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining scan; entries already deleted stay deleted and
                // the failure is only logged.
                Bootstrapper.Engine.Log(LogLevel.Error,  @"2.2.20アンインストール時の認証用レジストリ削除バグ対応で例外発生:" + ex.ToString());
            }
        }
        /// <summary>
        /// Queues the restart on the dispatcher: "shutdown -r -t 0" asks Windows to restart with no
        /// delay, and the window is closed right after the command is started.
        /// </summary>
        internal void RestartWindows()
        {
            BootstrapperApp.Dispatcher.BeginInvoke((Action)(() =>
            {
                Process.Start("shutdown", "-r -t 0");
                Bootstrapper.Window.Close();
            }));
        }

        /// <summary>
        /// Entry point for planning from the UI: it records the chosen mode, ends running copies of
        /// the main application, and asks the engine for the matching plan.
        /// </summary>
        internal void Plan(InstallMode mode)
        {
            Mode = mode;

            // 起動中の本体Processを探して強制終了させる
            ShutdownRunningProcess();

            // Each case uses the Mode just assigned, so the mode passed in decides the launch
            // action.
            switch (Mode)
            {
                // Install and Upgrade both remove the older setup's installation first and then
                // plan a normal install.
                case InstallMode.Install:
                    UninstallClickOnceVersion();
                    Bootstrapper.Engine.Plan(LaunchAction.Install);
                    break;
                case InstallMode.Upgrade:
                    UninstallClickOnceVersion();
                    Bootstrapper.Engine.Plan(LaunchAction.Install);
                    break;
                case InstallMode.Uninstall:
                    Bootstrapper.Engine.Plan(LaunchAction.Uninstall);
                    break;
                case InstallMode.Repair:
                    Bootstrapper.Engine.Plan(LaunchAction.Repair);
                    break;
                // Downgrade and None call no Engine.Plan.
                case InstallMode.Downgrade:
                    break;
                case InstallMode.None:
                    break;
                default:
                    break;
            }

            // Set for every mode, including those for which no plan was requested.
            ViewState = ViewStates.InProgress;
        }

        /// <summary>
        /// Kills every process whose name equals the target name exactly, case included, without
        /// waiting for it to exit.
        /// </summary>
        private void ShutdownRunningProcess()
        {
            IEnumerable<Process> ps = Process.GetProcesses().Where(p => p.ProcessName.Equals("ObtaviaDesktop2", StringComparison.Ordinal));
            foreach (Process p in ps)
            {
                Bootstrapper.Engine.Log(LogLevel.Standard, string.Format("Killing process {0} {1}", p.ProcessName, p.Id));
                p.Kill();
            }
        }

        // ClickOnce版のセットアップがあればアンインストールする
        private void UninstallClickOnceVersion()
        {
            // Looks for the older setup executable in the folder of the running assembly, not in
            // the current working directory.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var file = Path.Combine(path, "ObtaviaSetup.exe");
            if (File.Exists(file))
            {
                Bootstrapper.Engine.Log(LogLevel.Standard, "Uninstall ClickOnce version");

                var startInfo = new ProcessStartInfo();
                startInfo.FileName = file;
                // ObtaviaSetup.exeは/Uで無言アンインストールできる
                startInfo.Arguments = @"/U";
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;

                // Process.Start returns without waiting, so the uninstall runs while the engine is
                // already being planned.
                Process.Start(startInfo);
            }
        }

        /// <summary>
        /// Read by Bootstrapper_ExecuteProgress on each progress event; setting it stops the apply
        /// at the next progress callback.
        /// </summary>
        public bool IsCancelled
        {
            get { return _isCancelled; }
            set
            {
                // Notifies only on an actual change, so setting the same value again raises no
                // event.
                if (_isCancelled != value)
                {
                    _isCancelled = value;
                    NotifyPropertyChanged("IsCancelled");
                }
            }
        }

        /// <summary>
        /// Set by ExecutePackageComplete for another package's restart, or by ApplyComplete with
        /// the full UI.
        /// </summary>
        public bool IsRestartRequired
        {
            get { return _isRestartRequired; }
            set
            {
                if (_isRestartRequired != value)
                {
                    _isRestartRequired = value;
                    NotifyPropertyChanged("IsRestartRequired");
                }
            }
        }

        /// <summary>
        /// Written both by detect handlers and by Plan; the last writer wins.
        /// </summary>
        public InstallMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    NotifyPropertyChanged("Mode");
                }
            }
        }

        /// <summary>
        /// Moved to InProgress by Plan and to Completed or Failed by the apply handlers.
        /// </summary>
        public ViewStates ViewState
        {
            get { return _viewState; }
            set
            {
                if (_viewState != value)
                {
                    _viewState = value;
                    NotifyPropertyChanged("ViewState");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the given property name, doing nothing when there are no
        /// subscribers.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
