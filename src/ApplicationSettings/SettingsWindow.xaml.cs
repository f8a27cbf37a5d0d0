/*
 * Drives a per-device settings window around one FENDABEXClient. The constructor switches the
 * client into SystemSetup mode under ControlCenter's SystemSetupLock and refreshes its status. It
 * then points the network and system panels at the client, and the output panel too for profiles
 * with programmable output, and subscribes to ClientAdded. Closing puts the client back to Idle
 * and unsubscribes. While the system panel is updating, mouse and key input to the window is
 * swallowed. When a matching client instance is added, the window adopts it so the panels keep
 * working on the live object.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Communications;

namespace ApplicationSettings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class FENDABEXSettingsWindow : CustomControls.CustomWindow
    {
        public static readonly DependencyProperty IsOutputTabVisibleProperty = DependencyProperty.Register(
            "IsOutputTabVisible", typeof(Visibility), typeof(FENDABEXSettingsWindow));

        public Visibility IsOutputTabVisible
        {
            get { return (Visibility)GetValue(IsOutputTabVisibleProperty); }
            set { SetValue(IsOutputTabVisibleProperty, value); }
        }

        /// <summary>
        /// This is the current client, and ControlCenter_ClientAdded can replace it. Closing
        /// therefore sets Idle on whichever instance is current at that moment.
        /// </summary>
        FENDABEXClient client;

        public FENDABEXSettingsWindow(FENDABEXClient client)
        {
            InitializeComponent();

            this.client = client;

            lock (ControlCenter.Instance.SystemSetupLock)
            {
                client.WorkingMode = WorkingMode.SystemSetup;
            }

            client.UpdateSystemStatus(notifyChange: true);

            networkSetupPanel.SetClient(client);
            systemSetupPanel.SetClient(client);

            if (client.Profile.IsOutputFormatProgrammable) {
                IsOutputTabVisible = Visibility.Visible;
                outputSetupPanel.SetClient(client);
            }
            else {
                IsOutputTabVisible = Visibility.Hidden;
            }

            UpdateTitle();

            ControlCenter.Instance.ClientAdded += new ControlCenter.ClientAddedDelegate(ControlCenter_ClientAdded);
        }

        void UpdateTitle()
        {
            if (client == null) {
                Title = "Device Settings";
                return;
            }

            // An alias of "Main" with frame ID 3 gives "Device Settings - Main : 3". A null or
            // empty alias shows as "undefined".
            Title = string.Format("Device Settings - {0} : {1}", 
                string.IsNullOrEmpty(client.Alias) ? "undefined" : client.Alias,
                client.FrameId.Value);
        }



        private void FENDABEXSettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            lock (ControlCenter.Instance.SystemSetupLock)
            {
                client.WorkingMode = WorkingMode.Idle;
            }

            // A new delegate instance still removes the earlier subscription, because delegate
            // removal matches by target and method. Left subscribed, the window would stay
            // reachable from ControlCenter after closing.
            ControlCenter.Instance.ClientAdded -= new ControlCenter.ClientAddedDelegate(ControlCenter_ClientAdded);
        }

        private void FENDABEXSettingsWindow_PreviewMouse(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Handling the preview event keeps the click from reaching any control in the window
            // while the system panel is busy.
            if (systemSetupPanel.IsUpdating)
                e.Handled = true;
        }

        private void FENDABEXSettingsWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (systemSetupPanel.IsUpdating)
                e.Handled = true;
        }

        /// <summary>
        /// ClientAdded can be raised away from the UI thread, and Invoke runs the handler
        /// synchronously on the dispatcher because it touches the panels. It acts only when the
        /// added client is identical to the current one. It then moves the working mode onto the
        /// new instance, refreshes the status and re-points the network, system and output panels.
        /// </summary>
        void ControlCenter_ClientAdded(object sender, FENDABEXClient client)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(
                    () =>
                    {
                        lock (ControlCenter.Instance.SystemSetupLock)
                        {
                            if (!FENDABEXClient.IsIdentical(this.client, client))
                                return;

                            FENDABEXClient oldClient = this.client;

                            this.client = client;

                            // The new instance takes over the old one's mode before the old one is
                            // set to Idle, so the mode in effect carries across the swap.
                            client.WorkingMode = oldClient.WorkingMode;

                            client.UpdateSystemStatus(notifyChange: true);

                            networkSetupPanel.SetClient(this.client);
                            systemSetupPanel.SetClient(this.client);
                            if (this.client.Profile.IsOutputFormatProgrammable)
                                outputSetupPanel.SetClient(this.client);

                            // IsIdentical can be true for the very same object. Only a distinct
                            // old instance is set to Idle and followed by cleanup; idling the same
                            // object would drop the live client out of its mode.
                            if (!object.ReferenceEquals(oldClient, this.client))
                            {
                                oldClient.WorkingMode = WorkingMode.Idle;

                                ControlCenter.Instance.CleanupRemovePendingClients(
                                    alsoFromStatusList: false);
                            }
                        }
                    }
                )
            );
        }
    }
}
