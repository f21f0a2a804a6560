/*
 * Plays the engine for the BA. Load makes an AppDomain set up as Burn's managed host sets it up,
 * creates this object inside it and calls Start, which fills a Command by reflection and builds
 * the BA through BootstrapperApplicationFactory. With startup, OnStartup runs the BA's Run, and
 * the engine requests it makes (Detect, Plan, Apply) are recorded and answered on a new thread.
 * Without startup, no request is answered; the test calls the callback methods itself against an
 * InstallManager created here. Quit records the exit code and releases WaitForQuit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using MelneRia.Models;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace MelneRia.Tests
{
    /// <summary>
    /// Plays Burn's part: loads the BA as Burn's managed host does, in an AppDomain configured by the BA's
    /// BootstrapperCore.config, records what the BA asks of the engine, and calls the BA back in Burn's order.
    /// Its instance lives in the BA's AppDomain: the BA and the registry are used where the BA runs.
    /// </summary>
    public sealed class Burn : MarshalByRefObject, IBootstrapperEngine
    {
        /// <summary>
        /// The single package id passed in every callback; the BA also uses it as the RunOnce value
        /// name.
        /// </summary>
        public const string Package = "ObtaviaDesktop2";
        readonly List<string> calls = new List<string>();
        readonly Dictionary<string, string> variables = new Dictionary<string, string>();
        readonly ManualResetEventSlim quit = new ManualResetEventSlim();
        /// <summary>
        /// Set only when startup is false, so Mode, Result, SkipsEula and Cancel need a Load
        /// without startup.
        /// </summary>
        InstallManager manager;
        IBootstrapperApplication ba;
        bool started;
        /// <summary>
        /// Passed to OnPlanComplete by PlanPhase, so a test can make planning fail.
        /// </summary>
        int planStatus;

        public static Burn Load(Display display, LaunchAction action, string commandLine = "", bool startup = false, int planStatus = 0)
        {
            // the BA's folder (CodeBase: where the tests were built, even when the runner shadow-copies them)
            var dir = Path.GetDirectoryName(new Uri(typeof(Burn).Assembly.CodeBase).LocalPath);
            // Burn's managed host reads the BA assembly from BootstrapperCore.config, which is why
            // the domain gets that file as its configuration.
            var domain = AppDomain.CreateDomain("Burn", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "BootstrapperCore.config") });
            // Burn derives from MarshalByRefObject, so the caller gets a proxy; every later call,
            // including the registry helpers, runs inside the BA's domain.
            var burn = (Burn)domain.CreateInstanceAndUnwrap(typeof(Burn).Assembly.FullName, typeof(Burn).FullName);
            burn.Start(display, action, commandLine, startup, planStatus);
            return burn;
        }

        public void Start(Display display, LaunchAction action, string commandLine, bool startup, int planStatus)
        {
            this.planStatus = planStatus;
            // Burn fills the command natively
            object boxed = new Command();
            foreach (var field in new[] { ("display", (object)display), ("action", action), ("wzCommandLine", commandLine) })
                typeof(Command).GetField(field.Item1, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(boxed, field.Item2);
            var command = (Command)boxed;
            ba = new BootstrapperApplicationFactory().Create(this, ref command);
            // Stores startup in started and branches on it in a single step.
            if (started = startup)
            {
                // as Burn does: the BA runs Run() on its own UI thread, and the engine's calls are answered
                ba.OnStartup();
                // In this mode no InstallManager is created here; the BA's Run makes its own.
                return;
            }

            // what Run() does before it detects and runs the dispatcher
            BootstrapperApp.Dispatcher = Dispatcher.CurrentDispatcher;
            manager = new InstallManager((BootstrapperApp)ba);
        }

        #region Burn's callbacks
        public void Detect(PackageState state, RelatedOperation? related = null, long relatedVersion = 0)
        {
            // Reports whether the bundle is installed and a package count of 1, matching
            // GetPackageCount.
            ba.OnDetectBegin(state == PackageState.Present, 1);
            if (related != null)
                ba.OnDetectRelatedBundle("{OLD-BUNDLE}", RelationType.Upgrade, "", true, relatedVersion, related.Value);
            ba.OnDetectPackageBegin(Package);
            ba.OnDetectPackageComplete(Package, 0, state);
            ba.OnDetectComplete(0);
        }

        public void PlanComplete() => ba.OnPlanComplete(0);

        public void PlanAndApply(int status)
        {
            PlanPhase();
            ApplyPhase(status);
        }

        void PlanPhase()
        {
            // Requests the package present and reports an install action, then ends planning with
            // planStatus.
            var requested = RequestState.Present;
            ba.OnPlanBegin(1);
            ba.OnPlanPackageBegin(Package, ref requested);
            ba.OnPlanPackageComplete(Package, 0, PackageState.Absent, requested, ActionState.Install, ActionState.Uninstall);
            ba.OnPlanComplete(planStatus);
        }

        void ApplyPhase(int status)
        {
            // Follows Burn's apply order and passes the same status to package, execute and apply
            // completion.
            ba.OnApplyBegin();
            ba.OnExecuteBegin(1);
            ba.OnExecutePackageBegin(Package, true);
            ba.OnExecuteProgress(Package, 100, 100);
            ba.OnExecutePackageComplete(Package, status, ApplyRestart.None, 0);
            ba.OnExecuteComplete(status);
            ba.OnApplyComplete(status, ApplyRestart.None);
        }

        public void ApplyComplete(int status) => ba.OnApplyComplete(status, ApplyRestart.None);
        public Result ExecuteProgress(int percentage) => ba.OnExecuteProgress(Package, percentage, percentage);
        public Result ExecutePackageComplete(string package, ApplyRestart restart) => ba.OnExecutePackageComplete(package, 0, restart, 0);
        public Result ResolveSource(string local, string download) => ba.OnResolveSource(Package, "payload", local, download);
        #endregion

        // answers an engine call from a thread of Burn's own, once the BA was started
        // (Mono's Dispatcher sees InvokeShutdown only when its queue wakes)
        void Answer(Action callbacks)
        {
            // Otherwise engine requests are only recorded. Running the callbacks on a new thread
            // lets the engine method return first.
            if (started)
                new Thread(() => { callbacks(); BootstrapperApp.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { })); }).Start();
        }

        public bool WaitForQuit(TimeSpan limit) => quit.Wait(limit);
        public string[] Calls => calls.ToArray();
        public string Variable(string name) => variables.TryGetValue(name, out var value) ? value : null;
        public InstallMode Mode => manager.Mode;
        public int Result => manager.Result;
        public bool SkipsEula => manager.IsSkipEULA;
        public void Cancel() => manager.IsCancelled = true;

        /// <summary>
        /// Any name other than "HKLM" means the current user's hive.
        /// </summary>
        static RegistryKey Hive(string hive) => hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;

        public object Value(string hive, string key, string name)
        {
            using (var k = Hive(hive).OpenSubKey(key))
                return k?.GetValue(name);
        }

        public bool Exists(string hive, string key)
        {
            using (var k = Hive(hive).OpenSubKey(key))
                return k != null;
        }

        public void SetValue(string hive, string key, string name, string value)
        {
            using (var k = Hive(hive).CreateSubKey(key))
                k.SetValue(name, value);
        }

        #region IBootstrapperEngine
        /// <summary>
        /// The engine services below do nothing and return 0; only string variables are recorded.
        /// </summary>
        public void GetPackageCount(out int pcPackages) => pcPackages = 1;
        public int GetVariableNumeric(string wzVariable, out long pllValue) { pllValue = 0; return 0; }
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue) => 0;
        public int GetVariableVersion(string wzVariable, out long pqwValue) { pqwValue = 0; return 0; }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => 0;
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => 0;
        public void EvaluateCondition(string wzCondition, out bool pf) => pf = false;
        public void Log(LogLevel level, string wzMessage) { }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => pnResult = 0;
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => pnResult = 0;
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { }
        public void SetVariableNumeric(string wzVariable, long llValue) { }
        /// <summary>
        /// The value arrives as a native UTF-16 string pointer and is copied into the dictionary.
        /// </summary>
        public void SetVariableString(string wzVariable, IntPtr wzValue) => variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        public void SetVariableVersion(string wzVariable, long qwValue) { }
        public void CloseSplashScreen() { }
        /// <summary>
        /// Each engine request is recorded by name. Detect's callbacks then report the package
        /// absent.
        /// </summary>
        public void Detect(IntPtr hwndParent) { calls.Add("Detect"); Answer(() => Detect(PackageState.Absent)); }
        public void Plan(LaunchAction action) { calls.Add("Plan " + action); Answer(PlanPhase); }
        public int Elevate(IntPtr hwndParent) => 0;
        public void Apply(IntPtr hwndParent)
        {
            calls.Add("Apply");
            // Apply is always answered with a success status.
            Answer(() => ApplyPhase(0));
        }

        /// <summary>
        /// Records the exit code and releases WaitForQuit.
        /// </summary>
        public void Quit(int dwExitCode) { calls.Add("Quit " + dwExitCode); quit.Set(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { }
        #endregion
    }
}
