/*
 * Acts as the WPF view model for a WiX bootstrapper installer. It wraps an InstallManager, turns
 * its Mode and ViewState into bindable values, and moves between pages as the view state changes.
 * The constructor subscribes to the manager's property changes and to the bootstrapper's progress
 * events. Welcome has to be called next: it builds the commands and then either shows the welcome
 * page or starts an install plan right away. Each page reached through Welcome or Navigate gets
 * this model as its DataContext.
 */
using MelneRia.Models;
using MelneRia.Utils;
using MelneRia.Properties;
using MelneRia.Views;
using System;
using System.ComponentModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows;

namespace MelneRia.ViewModels
{
    class MainViewModel : INotifyPropertyChanged
    {
        private Frame mainFrame;
        public InstallManager Manager;

        #region Properties

        public Frame MainFrame
        {
            get { return this.mainFrame; }
            set 
            { 
                if (value != this.mainFrame)
                {
                    this.mainFrame = value;
                    NotifyPropertyChanged("MainFrame");
                }
            }
        }

        private Page currentPage;
        public Page CurrentPage
        {
            get { return this.currentPage; }
            // A different page raises the change notice and then has its navigation chrome turned
            // off, so pages set here never show WPF's back and forward UI.
            set 
            {
                if (value != this.currentPage)
                {
                    this.currentPage = value;
                    NotifyPropertyChanged("CurrentPage");
                    currentPage.ShowsNavigationUI = false;
                }
            }
        }

        private bool acceptAgreements = false;
        public bool AcceptAgreements
        {
            get { return this.acceptAgreements; }
            set 
            {
                if (value != this.acceptAgreements)
                {
                    this.acceptAgreements = value;
                    NotifyPropertyChanged("AcceptAgreements");
                }
            }
        }

        /// <summary>
        /// These flags are computed from Manager.Mode and raise nothing themselves.
        /// Manager_PropertyChanged re-raises them whenever the manager reports a Mode change.
        /// </summary>
        public bool IsInstall
        {
            get { return Manager.Mode == InstallMode.Install; }
        }

        public bool IsUpgrade
        {
            get { return Manager.Mode == InstallMode.Upgrade; }
        }

        public bool IsUninstall
        {
            get { return Manager.Mode == InstallMode.Uninstall; }
        }

        public bool IsDowngrade
        {
            get { return Manager.Mode == InstallMode.Downgrade; }
        }

        public bool IsRepair
        {
            get { return Manager.Mode == InstallMode.Repair; }
        }

        public bool CantInstall
        {
            get { return Manager.Mode == InstallMode.None; }
        }

        /// <summary>
        /// Install and any mode not listed fall back to the Install text. For example, Mode None
        /// still shows Resources.Install.
        /// </summary>
        public string InstallModeName
        {
            get 
            { 
                switch (Manager.Mode)
                {
                    case InstallMode.Uninstall: return Resources.Uninstall;
                    case InstallMode.Upgrade: return Resources.Upgrade;
                    case InstallMode.Repair: return Resources.Repair;
                    case InstallMode.Downgrade: return Resources.Downgrade;
                    case InstallMode.Install:
                    default: return Resources.Install;
                }
            }
        }

        private int completedPercentage = 0;
        public int CompletedPercentage
        {
            get { return this.completedPercentage; }
            set 
            {
                if (value != this.completedPercentage)
                {
                    this.completedPercentage = value;
                    NotifyPropertyChanged("CompletedPercentage");
                }
            }
        }

        /// <summary>
        /// These outcome values are not re-raised on ViewState changes. A finish page reads them
        /// when it binds to this model after navigation.
        /// </summary>
        public bool InstallSucceeded
        {
            get { return Manager.ViewState == ViewStates.Completed; }
        }

        /// <summary>
        /// A cancelled run that ends Failed shows as cancelled, not failed. With ViewState Failed
        /// and IsCancelled true, InstallFailed is false and InstallCancelled is true.
        /// </summary>
        public bool InstallFailed
        {
            get { return Manager.ViewState == ViewStates.Failed && Manager.IsCancelled == false; }
        }

        public bool InstallCancelled
        {
            get { return Manager.IsCancelled; }
        }

        #endregion

        #region Commands

        /// <summary>
        /// All six commands stay null until Welcome runs, so any page bound before that sees no
        /// command.
        /// </summary>
        public RelayCommand StartCommand { get; set; }
        public RelayCommand UpgradeCommand { get; set; }
        public RelayCommand UninstallCommand { get; set; }
        public RelayCommand CloseCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }
        public RelayCommand RestartCommand { get; set; }

        #endregion

        public MainViewModel(InstallManager manager)
        {
            this.Manager = manager;
            Manager.PropertyChanged += Manager_PropertyChanged;
            Manager.Bootstrapper.ExecuteProgress += Bootstrapper_ExecuteProgress;
        }

        /// <summary>
        /// WiX reports overall progress as a percentage. CompletedPercentage raises a change only
        /// when that number actually moves.
        /// </summary>
        void Bootstrapper_ExecuteProgress(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteProgressEventArgs e)
        {
            this.CompletedPercentage = e.OverallPercentage;
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A Mode change re-raises every property derived from it, a ViewState change drives
            // navigation, and all other property names are ignored.
            switch (e.PropertyName)
            {
                case "Mode":
                    this.NotifyPropertyChanged("IsInstall");
                    this.NotifyPropertyChanged("IsUpgrade");
                    this.NotifyPropertyChanged("IsUninstall");
                    this.NotifyPropertyChanged("IsDowngrade");
                    this.NotifyPropertyChanged("IsRepair");
                    this.NotifyPropertyChanged("CantInstall");
                    this.NotifyPropertyChanged("InstallModeName");
                    break;

                case "ViewState":
                    UpdateView();
                    break;
            }
        }

        private void UpdateView()
        {
            // The page switch is queued on the application dispatcher, so pages are created on its
            // thread no matter which thread raised the change. The state is read when the queued
            // action runs, not when it is queued.
            BootstrapperApp.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    // The start states cause no navigation here; only InProgress, Completed and
                    // Failed switch pages.
                    switch (Manager.ViewState)
                    {
                        case ViewStates.InProgress:
                            Navigate(new InProgressPage());
                            break;

                        case ViewStates.Completed:
                        case ViewStates.Failed:
                            // Success and failure share the same choice: if the manager needs a
                            // restart, the restart finish page is shown instead of the plain one.
                            if (Manager.IsRestartRequired)
                            {
                                Navigate(new FinishRestartPage());
                            }
                            else
                            {
                                Navigate(new FinishedPage());
                            }
                            break;
                    }
                }));
        }

        public void Welcome()
        {
            WelcomePage welpage = new WelcomePage();
            welpage.DataContext = this;

            // The three start commands ask the manager to plan the matching mode. Cancel only sets
            // the manager's flag.
            StartCommand    = new RelayCommand(() => { Manager.Plan(InstallMode.Install); });
            UpgradeCommand  = new RelayCommand(() => { Manager.Plan(InstallMode.Upgrade); });
            UninstallCommand = new RelayCommand(() => { Manager.Plan(InstallMode.Uninstall); });
            CloseCommand    = new RelayCommand(() => { Manager.Bootstrapper.Window.Close(); });
            CancelCommand   = new RelayCommand(() => { Manager.IsCancelled = true; });
            RestartCommand  = new RelayCommand(() => { Manager.RestartWindows(); });

            // With the EULA skipped or a passive display, install planning starts at once and the
            // welcome page is never shown. The commands are still built first so that later pages
            // can bind to them.
            if (Manager.IsSkipEULA || Manager.Bootstrapper.Command.Display == Display.Passive)
            {
                Manager.Plan(InstallMode.Install);
            }
            else
            {
                CurrentPage = welpage;
            }
        }

        /// <summary>
        /// The DataContext is set before the assignment, so the page has its bindings by the time
        /// CurrentPage listeners see it.
        /// </summary>
        private void Navigate(Page page)
        {
            page.DataContext = this;
            this.CurrentPage = page;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            // This check skips raising the event when no one has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
