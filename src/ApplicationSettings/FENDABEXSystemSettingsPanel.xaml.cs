/*
 * A WPF user control that reads and changes a device's system settings: the monitor output
 * channel, the fan and a factory reset, plus a firmware or PLD software update. SetClient must run
 * first, because it stores the client that every handler uses and it fills the controls from the
 * client's profile. Each device call is made while holding ControlCenter.Instance.SystemSetupLock.
 * An update runs in stages. The click handler checks the versions and asks the user to confirm on
 * the UI thread. DoWork then starts the update and polls the device status on a BackgroundWorker
 * thread, and RunWorkerCompleted restores the controls and switches the working mode back to
 * SystemSetup.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Communications;
using UIHelpers;
using Utilities;

namespace ApplicationSettings
{
    /// <summary>
    /// Interaction logic for FENDABEXSystemSettingsPanel.xaml
    /// </summary>
    public partial class FENDABEXSystemSettingsPanel : UserControl
    {
        /// <summary>
        /// Set only by SetClient. Every handler dereferences it without a null check.
        /// </summary>
        private FENDABEXClient client;
        /// <summary>
        /// RunWorkerAsync is called from a click handler on the UI thread, so the ProgressChanged
        /// and RunWorkerCompleted handlers run on the UI thread and can touch controls directly.
        /// </summary>
        private BackgroundWorker updateWorker = new BackgroundWorker();
        /// <summary>
        /// Caches the last value passed to SetEnable so controls are only touched when it changes.
        /// Because it starts as true, a first SetEnable(true) does nothing and leaves the controls
        /// as the XAML set them.
        /// </summary>
        private bool isEnabled = true;


        public FENDABEXSystemSettingsPanel()
        {
            InitializeComponent();

            // Must be true, or every ReportProgress call in the wait loops throws
            // InvalidOperationException.
            this.updateWorker.WorkerReportsProgress = true;
            this.updateWorker.DoWork += new DoWorkEventHandler(this.UpdateWorker_DoWork);
            this.updateWorker.ProgressChanged += new ProgressChangedEventHandler(this.UpdateWorker_ProgressChanged);
            this.updateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.UpdateWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// True from a software update click that gets past the busy check until RunWorkerCompleted
        /// ends. It is also reset when the version check or the user's confirmation fails.
        /// </summary>
        public bool IsUpdating { get; private set; }


        /// <summary>
        /// Can be called again with another client: the channel list is rebuilt, and the selected
        /// update target is kept if the new profile still lists it.
        /// </summary>
        public void SetClient(FENDABEXClient client)
        {
            this.client = client;
            SetEnable(!client.IsLocked);

            // Monitor Channel
            monitorChannelCombo.Items.Clear();
            // Channels are listed one-based as boxed ints, so "1" stands for channel id 0. For
            // example, NumOfChannels = 4 gives the items 1 to 4.
            if (client.Profile.IsMonitorOutputSupported == false)
            {
                monitorChannelCombo.IsEnabled = false;
            }
            else
            {
                for (int i = 0; i < client.Profile.NumOfChannels; i++)
                {
                    monitorChannelCombo.Items.Add(i + 1);
                }
                // InputChId is zero-based, hence +1.
                monitorChannelCombo.SelectedItem = client.VideoChannels[client.Profile.MonitorOutChannelId].InputChId + 1;
            }

            // Fan Checkbox
            if (client.Profile.IsFanExist)
            {
                fanCheckBox.IsChecked = client.IsFanOn;
            }
            else
            {
                fanCheckBox.IsEnabled = false;
                fanCheckBox.IsChecked = false;
            }
            
            // Apply Button
            if (client.Profile.IsFanExist == false && client.Profile.IsMonitorOutputSupported == false)
            {
                applyButton.IsEnabled = false;
            }

            // Software Update
            SoftwareUpdateTarget target;
            // On the first call nothing is selected yet, so Firmware is used.
            if (updateTargetCombo.SelectedItem != null && updateTargetCombo.SelectedItem.GetType() == typeof(SoftwareUpdateTarget))
                target = (SoftwareUpdateTarget)updateTargetCombo.SelectedItem;
            else
                target = SoftwareUpdateTarget.Firmware;

            // ItemsSource is null on the first call and after a client without PLD support. Only
            // then are the progress display and its text cleared.
            if (updateTargetCombo.ItemsSource == null)
            {
                progressBar.Value = 0.0;
                progressTextBlock.Text = string.Empty;
            }
            currentVersionTextBlock.Text = (target == SoftwareUpdateTarget.Firmware ? client.FirmwareVersion : client.PldVersion);
            try
            {
                // While ItemsSource is replaced, the SelectionChanged handler would otherwise
                // reset the progress and query a version part-way through the rebuild. The finally
                // block clears the flag even if an assignment throws.
                this.shouldIgnoreUpdateTargetComboSelChange = true;
                if (client.Profile.IsPldUpdateSupported == true)
                {
                    // Lists every SoftwareUpdateTarget value.
                    updateTargetCombo.ItemsSource = Enum.GetValues(typeof(SoftwareUpdateTarget));
                }
                else
                {
                    // ItemsSource must be null before Items is edited directly, because WPF throws
                    // InvalidOperationException when Items is changed while ItemsSource is in use.
                    updateTargetCombo.ItemsSource = null;
                    updateTargetCombo.Items.Clear();
                    updateTargetCombo.Items.Add(SoftwareUpdateTarget.Firmware);
                }
                updateTargetCombo.SelectedItem = target;
            }
            finally
            {
                this.shouldIgnoreUpdateTargetComboSelChange = false;
            }
        }

        /// <summary>
        /// The same isEnabled value twice in a row is a no-op.
        /// </summary>
        private void SetEnable(bool isEnabled)
        {
            if (this.isEnabled == isEnabled)
            {
                return;
            }
            this.isEnabled = isEnabled;

            monitorChannelCombo.IsEnabled = isEnabled;
            fanCheckBox.IsEnabled = isEnabled;
            applyButton.IsEnabled = isEnabled;
            factoryDefaultButton.IsEnabled = isEnabled;
            softwareUpdateButton.IsEnabled = isEnabled;
        }
        
        /// <summary>
        /// Sends the selected channel and the fan state in one call. The lock covers only the
        /// device call, so the error box is shown without holding it.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            using (CursorHelper cursor = new CursorHelper(Cursors.Wait))
            {
                bool isOk;
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    // Monitor Channel
                    byte monitorChannel = 0;
                    // With no selection, for example when monitor output is unsupported, channel 0
                    // is sent.
                    if (monitorChannelCombo.SelectedItem != null)
                    {
                        // Converts the one-based item back to a zero-based id, for example item 3
                        // becomes byte 2.
                        monitorChannel = (byte)((int)monitorChannelCombo.SelectedItem - 1);
                    }

                    isOk = client.SetSystemSettings(monitorChannel, fanCheckBox.IsChecked.Value);
                }
                if (!isOk)
                {
                    // The enclosing Window is found so it can own the message box.
                    Window window = Utility.FindVisualParent<Window>(this);
                    MessageBox.Show(window, "Error!", "System Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Resets the device. Inside the lock it then reads back the channel and fan state that
        /// follow the reset, and applies them to the controls only after the lock is released.
        /// </summary>
        private void FactoryDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            using (CursorHelper cursor = new CursorHelper(Cursors.Wait))
            {
                bool isOk;
                // Stays -1 when monitor output is unsupported. -1 is never among the one-based
                // items.
                int monitorChannel = -1;
                bool fanOn = false;
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    isOk = client.DoFactoryDefault();
                    if (isOk)
                    {
                        if (client.Profile.IsMonitorOutputSupported)
                        {
                            // +1 gives the same one-based form as the combo items. Selection
                            // matches the boxed int by value.
                            monitorChannel = client.VideoChannels[client.Profile.MonitorOutChannelId].InputChId + 1;
                        }
                        fanOn = client.IsFanOn;
                    }
                }
                if (!isOk)
                {
                    Window window = Utility.FindVisualParent<Window>(this);
                    MessageBox.Show(window, "Error!", "Factory Default", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    monitorChannelCombo.SelectedItem = monitorChannel;
                    fanCheckBox.IsChecked = fanOn;
                }
            }
        }

        private bool shouldIgnoreUpdateTargetComboSelChange;

        /// <summary>
        /// Resets the progress display and shows the installed version of the newly chosen target.
        /// A null or non-target selection blanks the version instead.
        /// </summary>
        private void UpdateTargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (shouldIgnoreUpdateTargetComboSelChange)
                return;

            progressBar.Value = 0.0;
            progressTextBlock.Text = string.Empty;

            if (updateTargetCombo.SelectedItem == null || updateTargetCombo.SelectedItem.GetType() != typeof(SoftwareUpdateTarget))
            {
                currentVersionTextBlock.Text = string.Empty;
                return;
            }

            lock (ControlCenter.Instance.SystemSetupLock)
            {
                SoftwareUpdateTarget target = (SoftwareUpdateTarget)updateTargetCombo.SelectedItem;
                currentVersionTextBlock.Text = (target == SoftwareUpdateTarget.Firmware ? client.FirmwareVersion : client.PldVersion);
            }
        }

        /// <summary>
        /// IsBusy stops a second update from starting while one runs. The target combo and the
        /// button stay disabled until RunWorkerCompleted, or until the check or the confirmation
        /// fails, which re-enables them here.
        /// </summary>
        private void SoftwareUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.updateWorker.IsBusy)
            {
                return;
            }
            
            // Set IsUpdating
            this.IsUpdating = true;

            updateTargetCombo.IsEnabled = false;
            softwareUpdateButton.IsEnabled = false;

            progressBar.Value = 0.0;
            progressTextBlock.Text = string.Empty;
            SoftwareUpdateTarget target = (SoftwareUpdateTarget)updateTargetCombo.SelectedItem;
            // Runs on the UI thread and can show dialogs. It returns false on a query failure, on
            // a device error code, or when the user declines.
            if (!CheckSoftwareVersion(target))
            {
                this.IsUpdating = false;

                updateTargetCombo.IsEnabled = true;
                softwareUpdateButton.IsEnabled = true;
                updateVersionTextBlock.Text = string.Empty;
                return;
            }

            // The target is passed as the worker argument so DoWork never reads a control from the
            // worker thread.
            this.updateWorker.RunWorkerAsync((SoftwareUpdateTarget)updateTargetCombo.SelectedItem);
        }

        /// <summary>
        /// Asks the device for the version of the pending update file. It shows the installed
        /// version and the update version side by side and returns true only if the query succeeds,
        /// the error code is Success and the user answers Yes.
        /// </summary>
        private bool CheckSoftwareVersion(SoftwareUpdateTarget target)
        {
            UpdateInfo updateInfo = new UpdateInfo();
            bool ok;
            lock (ControlCenter.Instance.SystemSetupLock)
            {
                currentVersionTextBlock.Text = (target == SoftwareUpdateTarget.Firmware ? client.FirmwareVersion : client.PldVersion);
                // updateInfo is filled by reference. Its errorCode is checked separately from the
                // call's own success flag.
                ok = client.SendGetUpdateFileVersionCommand(target, ref updateInfo);
            }

            Window window = Utility.FindVisualParent<Window>(this);
            if (!ok)
            {
                MessageBox.Show(window, "Failed to get update file version.", "Update", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            else if (updateInfo.errorCode != FENDABEXUpdateErrorCode.Success)
            {
                MessageBox.Show(window, FENDABEXClient.TranslateUpdateErrorCode(updateInfo.errorCode), "Update", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // The firmware and the PLD use different version formatters, chosen by the target.
            updateVersionTextBlock.Text = (target == SoftwareUpdateTarget.Firmware ? UpdateInfo.FirmwareVersionToString(updateInfo.version) : UpdateInfo.PldVersionToString(updateInfo.version));

            StringBuilder sb = new StringBuilder();
            sb.Append("Current Version : ");
            sb.AppendLine(currentVersionTextBlock.Text);
            sb.Append("Update Version : ");
            sb.AppendLine(updateVersionTextBlock.Text);
            sb.AppendLine();
            sb.Append("Do you want to start update?");
            MessageBoxResult result = MessageBox.Show(window, sb.ToString(), "Update", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// e.Result is the SoftwareUpdateResult set on every path of DoWork. The installed version
        /// is refreshed only on success, while the working mode is restored and the controls
        /// re-enabled in both cases.
        /// </summary>
        private void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SoftwareUpdateResult result = (SoftwareUpdateResult)e.Result;
            if (!result.IsError)
            {
                SoftwareUpdateTarget target = (SoftwareUpdateTarget)updateTargetCombo.SelectedItem;
                currentVersionTextBlock.Text = (target == SoftwareUpdateTarget.Firmware ? client.FirmwareVersion : client.PldVersion);
            }

            lock (ControlCenter.Instance.SystemSetupLock)
            {
                // 작업 완료 후 Working Mode를 SystemSetup으로 변경해준다.
                client.WorkingMode = WorkingMode.SystemSetup;
            }

            // 완료 메세지 출력.
            Window window = Utility.FindVisualParent<Window>(this);
            // The icon follows the result: a warning on error, information on success.
            MessageBox.Show(window, result.Message, "Update", MessageBoxButton.OK, (result.IsError ? MessageBoxImage.Warning : MessageBoxImage.Information));

            // ProgressBar, updateButton 등 다시 초기화.
            progressBar.Value = 0.0;
            progressTextBlock.Text = string.Empty;
            updateTargetCombo.IsEnabled = true;
            softwareUpdateButton.IsEnabled = true;

            updateVersionTextBlock.Text = string.Empty;

            // IsUpdating 초기화.
            this.IsUpdating = false;
        }

        /// <summary>
        /// UserState is the status text passed to ReportProgress, and any other type shows as empty
        /// text.
        /// </summary>
        private void UpdateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            progressTextBlock.Text = e.UserState as string;
        }

        /// <summary>
        /// Both branches follow the same pattern. Inside the lock they switch the working mode to
        /// Update and start the update. The wait then runs outside this lock, and the wait methods
        /// take the lock again for each poll. Any failure ends with an error result carrying the
        /// message, and only a full success reaches "Completed".
        /// </summary>
        private void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SoftwareUpdateTarget target = (SoftwareUpdateTarget)e.Argument;
            if (target == SoftwareUpdateTarget.Firmware)
            {
                string errorMessage;
                bool ok;
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    client.WorkingMode = WorkingMode.Update;
                    ok = client.StartFirmwareUpdate(out errorMessage);
                }

                if (ok)
                {
                    if (!WaitForFirmwareUpdateEnd(out errorMessage))
                    {
                        e.Result = new SoftwareUpdateResult(true, errorMessage);
                        return;
                    }
                }
                else
                {
                    e.Result = new SoftwareUpdateResult(true, errorMessage);
                    return;
                }
            }
            else 
            {
                string errorMessage;
                bool ok;
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    client.WorkingMode = WorkingMode.Update;
                    ok = client.StartPldUpdate(out errorMessage);
                }

                if (ok)
                {
                    if (!WaitForPldUpdateEnd(out errorMessage))
                    {
                        e.Result = new SoftwareUpdateResult(true, errorMessage);
                        return;
                    }
                }
                else
                {
                    e.Result = new SoftwareUpdateResult(true, errorMessage);
                    return;
                }
            }

            e.Result = new SoftwareUpdateResult(false, "Completed");
        }

        /// <summary>
        /// Polls every 100 ms for up to 20 s on a network connection and 16 s otherwise. It returns
        /// true on BootingCompleted and false on SystemFailure or on timeout. On each false path
        /// errorMessage keeps its default text.
        /// </summary>
        private bool WaitForFirmwareUpdateEnd(out string errorMessage)
        {
            FENDABEXSystemStateInfo stateInfo = new FENDABEXSystemStateInfo();

            DateTime updateStartTime = DateTime.Now;
            bool isNetworkMode = (Settings.Connection.ConnectionType == Connectivity.ConnectionType.Network);
            int maxWaitingTime = (isNetworkMode ? 20 * 1000 : 16 * 1000);

            int elapsedTime = 0;
            int progress = 0;
            errorMessage = "Firmware Update failed.";
            do
            {
                Thread.Sleep(100);

                bool ok = false;
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    // No status is requested for the first 7 s (network) or 3 s (otherwise).
                    // elapsedTime is only updated at the end of each pass, so the first pass never
                    // queries.
                    if (elapsedTime > (isNetworkMode ? 7 * 1000 : 3 * 1000))
                    {
                        ok = client.SendGetStatusCommand(ref stateInfo, 1000);
                    }
                }

                // State is checked for null before comparing, since a reply may carry no state.
                if (ok && stateInfo.State != null)
                {
                    if (stateInfo.State == SystemState.BootingCompleted)
                    {
                        this.updateWorker.ReportProgress(100, "Update Completed.");
                        return true;
                    }
                    else if (stateInfo.State == SystemState.SystemFailure)
                    {
                        this.updateWorker.ReportProgress(99, string.Format("Failed with error code {0}", stateInfo.AdditionalData));
                        return false;
                    }
                }

                elapsedTime = (int)(DateTime.Now - updateStartTime).TotalMilliseconds;
                // Progress is time-based and capped at 99 until the device reports completion. For
                // example, 10000 ms of a 20000 ms network wait gives 50%.
                progress = Math.Min((int)(((double)elapsedTime / maxWaitingTime) * 100), 99);
                this.updateWorker.ReportProgress(progress, string.Format("Firmware Update {0}%", progress));
            } while (elapsedTime < maxWaitingTime);

            return false;
        }

        /// <summary>
        /// Polls every 500 ms with a 5 s command timeout, for up to 6 minutes (360000 ms). Progress
        /// comes from the device's AdditionalData. The first PLDUpdateEnded or Booting report
        /// starts a second phase: an 80 ms timeout and a new 20 s or 10 s window measured from that
        /// moment. Before that phase a lost connection ends the wait with false, and after it a
        /// lost connection is ignored.
        /// </summary>
        private bool WaitForPldUpdateEnd(out string errorMessage)
        {
            FENDABEXSystemStateInfo stateInfo = new FENDABEXSystemStateInfo();

            DateTime updateStartTime = DateTime.Now;
            bool isNetworkMode = (Settings.Connection.ConnectionType == Connectivity.ConnectionType.Network);

            int maxWaitingTime = (int)TimeSpan.FromMinutes(6).TotalMilliseconds;
            int elapsedTime = 0;
            int progress = 0;
            int commandTimeout = 5000;
            bool reconnected = false;
            errorMessage = "PLD Update failed.";
            do
            {
                Thread.Sleep(500);

                bool ok = false;
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    ok = client.SendGetStatusCommand(ref stateInfo, commandTimeout);
                    // Returning from inside the lock statement still releases the lock.
                    if (!reconnected && !client.IsConnected)
                    {
                        return false;
                    }
                }

                if (ok)
                {
                    if (stateInfo.State != null)
                    {
                        if (stateInfo.State == SystemState.PLDUpdate)
                        {
                            // Capped so 100% is shown only on BootingCompleted. For example, a
                            // reported 120 shows as 99.
                            progress = Math.Min((int)stateInfo.AdditionalData, 99);
                            this.updateWorker.ReportProgress(progress, string.Format("PLD update {0}%", progress));
                        }
                        else if (stateInfo.State == SystemState.PLDUpdateEnded)
                        {
                            if (!reconnected)
                            {
                                // The reconnected flag makes this reset happen once, so later
                                // Booting or PLDUpdateEnded reports do not keep extending the
                                // window.
                                commandTimeout = 80;
                                maxWaitingTime = (isNetworkMode ? 20 * 1000 : 10 * 1000);
                                elapsedTime = 0;
                                updateStartTime = DateTime.Now;
                                reconnected = true;
                            }
                            progress = 99;
                            this.updateWorker.ReportProgress(progress, string.Format("PLD update {0}%", progress));
                        }
                        else if (stateInfo.State == SystemState.Booting)
                        {
                            if (!reconnected)
                            {
                                commandTimeout = 80;
                                maxWaitingTime = (isNetworkMode ? 20 * 1000 : 10 * 1000);
                                elapsedTime = 0;
                                updateStartTime = DateTime.Now;
                                reconnected = true;
                            }
                            progress = 99;
                            this.updateWorker.ReportProgress(progress, "Booting...");
                        }
                        else if (stateInfo.State == SystemState.BootingCompleted)
                        {
                            this.updateWorker.ReportProgress(100, "Update Completed.");
                            return true;
                        }
                        else if (stateInfo.State == SystemState.SystemFailure)
                        {
                            this.updateWorker.ReportProgress(99, string.Format("Failed with error code {0}", stateInfo.AdditionalData));
                            return false;
                        }
                    }
                }

                // Measured from updateStartTime, which the second phase resets, so the loop limit
                // applies to the current phase only.
                elapsedTime = (int)(DateTime.Now - updateStartTime).TotalMilliseconds;
            } while (elapsedTime < maxWaitingTime);

            return false;
        }
    }
}
