/*
 * A managed bootstrapper application for the WiX Burn engine, registered through the assembly
 * attribute. Run keeps the UI dispatcher, creates the InstallManager and asks the engine to
 * detect. It shows the installer window only for Full or Passive display, then pumps the
 * dispatcher until something shuts it down, and finally quits the engine with manager.Result. When
 * planning completes, a successful plan is applied; a failed one is recorded in the manager
 * instead.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using MelneRia;
using MelneRia.Models;
using MelneRia.Utils;
using MelneRia.ViewModels;
using MelneRia.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(BootstrapperApp))]

namespace MelneRia
{
    /// <summary>
    /// Burn が読み込むマネージドブートストラッパーアプリケーション
    /// </summary>
    public class BootstrapperApp : BootstrapperApplication
    {
        /// <summary>
        /// UIスレッドのディスパッチャー
        /// </summary>
        public static Dispatcher Dispatcher { get; set; }

        // WPFの型のインスタンスフィールドを持つクラスは Mono で読み込めないため、ウィンドウは object で持つ
        private object window;
        /// <summary>
        /// Stays IntPtr.Zero when no window is shown, so a silent run passes a zero parent handle
        /// to Apply.
        /// </summary>
        private IntPtr windowHandle;
        private InstallManager manager;

        /// <summary>
        /// 表示ありの実行のインストーラーウィンドウ
        /// </summary>
        public Window Window
        {
            get { return (Window)window; }
        }

        protected override void Run()
        {
            // Kept in a static property, so code running on other threads can reach the UI thread.
            Dispatcher = Dispatcher.CurrentDispatcher;
            manager = new InstallManager(this);

            Engine.Detect();
            if (Command.Display == Display.Full || Command.Display == Display.Passive)
            {
                ShowWindow(manager);
            }

            // Blocks until InvokeShutdown is called, either when the window closes or after a
            // failed plan in a run without Full display; only then is Quit sent.
            Dispatcher.Run();
            Engine.Quit(manager.Result);
        }

        // 表示ありの実行だけが呼ぶ
        private void ShowWindow(InstallManager manager)
        {
            var viewModel = new MainViewModel(manager);
            var installerWindow = new InstallerWindow { DataContext = viewModel };
            // Closing the window ends the dispatcher loop, which lets Run go on to Quit.
            installerWindow.Closed += (s, e) => Dispatcher.InvokeShutdown();
            window = installerWindow;
            // EnsureHandle creates the native handle before the window is shown, so a handle is
            // ready to pass as Apply's parent.
            windowHandle = new WindowInteropHelper(installerWindow).EnsureHandle();
            viewModel.Welcome();
            installerWindow.Show();
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            base.OnPlanComplete(args);
            // Per the HRESULT convention, any negative status is a failure.
            if (Hresult.Succeeded(args.Status))
            {
                Engine.Apply(windowHandle);
            }
            else
            {
                // 計画に失敗したら適用せず、失敗として終える
                manager.Result = args.Status;
                manager.ViewState = ViewStates.Failed;
                // Only a Full run keeps the loop going, so its window can show the failed state;
                // other runs end here, and Run then quits with the failed status.
                if (Command.Display != Display.Full)
                {
                    Dispatcher.InvokeShutdown();
                }
            }
        }
    }
}
