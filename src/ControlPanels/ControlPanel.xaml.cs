/*
 * Drives a channel-routing panel: the user checks one input channel by radio button and any set of
 * output channels by toggle buttons, then sends take, output-off or front-lock commands through
 * the shared ControlCenter singleton. SupportedChannelFlag is a 64-bit mask, one bit per channel
 * index, recomputed on each ControlCenter selection change. That mask drives the channel buttons'
 * IsEnabled bindings and prunes selections it no longer allows. selectedInputCh and
 * selectedOutputChFlag mirror the button states through the check-changed handlers, and
 * UpdateFunctionControls re-derives each command button's enabled state from them after every
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Input;
using Communications;
using Utilities;
using UIHelpers;

namespace ControlPanels
{
	public partial class ControlPanel : UserControl
    {
        /// <summary>
        /// A dependency property, so the IsEnabled bindings made in the constructor follow its
        /// changes; with its default of 0, UpdateFunctionControls disables every command button.
        /// </summary>
        public static readonly DependencyProperty SupportedChannelFlagProperty =
            DependencyProperty.Register("SupportedChannelFlag",
            typeof(ulong), typeof(ControlPanel),
            new PropertyMetadata((ulong)0));

        /// <summary>
        /// Used both as a bit index into SupportedChannelFlag and as an index into
        /// inputChGrid.Children, so each input button's Tag must equal its position in that grid;
        /// -1 means no input is selected.
        /// </summary>
        private int selectedInputCh = -1;
        /// <summary>
        /// Bit i set means output channel i is checked; checking channels 0 and 3 gives 0b1001,
        /// which is 9.
        /// </summary>
        ulong selectedOutputChFlag;

        public ControlPanel()
		{
			InitializeComponent();
            this.DataContext = this;

            // Each channel button is enabled by the SupportedChannelFlag bit its Tag names. The
            // Tag is the boxed byte the converter takes as parameter; ConverterParameter cannot be
            // bound, so a shared Style in XAML could not pass it.
            ChannelFlagToChannelEnableConverter channelFlagConverter = new ChannelFlagToChannelEnableConverter();
            // Every child of both grids is cast to ToggleButton, so any other child type throws
            // InvalidCastException; RadioButton derives from ToggleButton, so the input buttons
            // pass.
            foreach (ToggleButton tb in outputChGrid.Children.Cast<ToggleButton>().Concat(inputChGrid.Children.Cast<ToggleButton>()))
            {
                tb.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("SupportedChannelFlag") { Converter = channelFlagConverter, ConverterParameter = tb.Tag });
            }

            // Runs before any selection event, while SupportedChannelFlag is still 0, so all
            // command buttons start disabled.
            UpdateFunctionControls();

            ControlCenter.Instance.SelectionChanged += ControlCenter_SelectionChanged;
        }

        public ulong SupportedChannelFlag
        {
            get { return (ulong)GetValue(SupportedChannelFlagProperty); }
            set { SetValue(SupportedChannelFlagProperty, value); }
        }

        /// <summary>
        /// Take needs a supported mask, at least one output and an input; output-off needs a mask
        /// and outputs; select, deselect and lock need only a non-zero mask.
        /// </summary>
        private void UpdateFunctionControls()
        {
			selectAllOutputButton.IsEnabled = SupportedChannelFlag != 0;
			deselectAllOutputButton.IsEnabled = SupportedChannelFlag != 0;
			outputOffButton.IsEnabled = SupportedChannelFlag != 0 && selectedOutputChFlag != 0;
			takeButton.IsEnabled = SupportedChannelFlag != 0 && selectedOutputChFlag != 0 && selectedInputCh >= 0;
			lockOnButton.IsEnabled = SupportedChannelFlag != 0;
			lockOffButton.IsEnabled = SupportedChannelFlag != 0;
        }

        private void ClearInputChannelSelection()
        {
            // Returns early because -1 cannot index the grid.
            if (selectedInputCh < 0)
            {
                return;
            }

            RadioButton rb = inputChGrid.Children[selectedInputCh] as RadioButton;
            rb.IsChecked = false;
            selectedInputCh = -1;
        }

        private void ClearOutputChannelSelection()
        {
            for (int i = 0; i < outputChGrid.Children.Count; i++)
            {
                ToggleButton tb = outputChGrid.Children[i] as ToggleButton;
                // Bit i of the mask is tested against the button at position i, so child order
                // must match channel numbers; unsupported channels are left as they are.
                if (tb != null && (SupportedChannelFlag & (1UL << i)) != 0)
                {
                    tb.IsChecked = false;
                }
            }
        }

        private void InputChRadioButton_CheckChanged(object sender, RoutedEventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // Tag must hold a boxed byte; unboxing a boxed int here would throw
            // InvalidCastException.
            byte ch = (byte)rb.Tag;

            // Unchecking this button clears the selection only if it is still the selected one, so
            // a newer choice from another input button is not wiped.
            if (rb.IsChecked.Value)
            {
                selectedInputCh = ch;
            }
            else if (selectedInputCh == ch)
            {
                selectedInputCh = -1;
            }

            UpdateFunctionControls();
        }

        private void OutputChToggleButton_CheckChanged(object sender, RoutedEventArgs e)
        {
           ToggleButton tb = sender as ToggleButton;
            byte ch = (byte)tb.Tag;

            if (tb.IsChecked.Value)
            {
                // For example, ch 2 sets bit 4; ch must stay below 64 because a ulong shift uses
                // only the low six bits of its count, so ch 64 would set bit 0.
                selectedOutputChFlag |= (1UL << ch);
            }
            else
            {
                selectedOutputChFlag &= ~(1UL << ch);
            }

            UpdateFunctionControls();
        }

        /// <summary>
        /// The boxed bool in the clicked button's Tag chooses check or uncheck, so one handler can
        /// serve both selecting and deselecting all outputs.
        /// </summary>
        private void SelectAllOutputButton_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b == null)
            {
                return;
            }
            bool check = (bool)b.Tag;

			for (int i = 0; i < outputChGrid.Children.Count; i++)
            {
                ToggleButton tb = outputChGrid.Children[i] as ToggleButton;
                // Unsupported channels are skipped so a disabled button is never checked.
                if (tb != null && (SupportedChannelFlag & (1UL << i)) != 0)
                {
                     tb.IsChecked = check;
                }
            }

            UpdateFunctionControls();
        }

        private void TakeButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks while the service is stopped are ignored without feedback.
            if (!ControlCenter.Instance.IsRunning)
            {
                return;
            }

            if (selectedInputCh < 0 || selectedOutputChFlag == 0)
            {
                return;
            }

            // The cursor object is disposed when the block ends, even if Take throws.
            using (new CursorHelper(Cursors.Wait))
            {
                ControlCenter.Instance.Take(selectedOutputChFlag, selectedInputCh);
            }
        }

        /// <summary>
        /// Both lock handlers differ only in the state they pass to SetFrontLockState.
        /// </summary>
        void LockOffButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (!ControlCenter.Instance.IsRunning)
            {
                return;
            }

            bool lockOn = false;

            using (new CursorHelper(Cursors.Wait))
            {
                Communications.ControlCenter.Instance.SetFrontLockState(lockOn);
            }
        }

        void LockOnButton_Clicked(object sender, RoutedEventArgs e)
        {
            if (!ControlCenter.Instance.IsRunning)
            {
                return;
            }

            bool lockOn = true;

            using (new CursorHelper(Cursors.Wait))
            {
                Communications.ControlCenter.Instance.SetFrontLockState(lockOn);
            }
        }

        private void OutputOffButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ControlCenter.Instance.IsRunning)
            {
                return;
            }

            if (selectedOutputChFlag == 0)
            {
                return;
            }

            using (new CursorHelper(Cursors.Wait))
            {
                ControlCenter.Instance.SetOutputOff(selectedOutputChFlag);
            }
        }

		void StartButton_Clicked(object sender, RoutedEventArgs e)
        {
            // A running service is stopped and the button reset to Start; otherwise a start is
            // attempted, and only on success does the button read Stop.
            if (Communications.ControlCenter.Instance.IsRunning)
            {
                using (new CursorHelper(Cursors.Wait))
				{
					Communications.ControlCenter.Instance.Stop();
                    startButton.Content = "Start";
                    startButton.IsChecked = false;
                }
            }
            else
            {
                try
                {
                    using (new CursorHelper(Cursors.Wait))
                    {
                        Communications.ControlCenter.Instance.Start();
                    }
                }
                catch (Exception ex)
                {
                    // The enclosing window is passed as owner of the error box.
                    Window parentWindow = Utility.FindVisualParent<Window>(this);

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Couldn't start the service.");
                    sb.Append(ex.Message);

                    MessageBox.Show(parentWindow,
                        sb.ToString(),
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // The click has already checked the toggle; the service is not running.
                    startButton.IsChecked = false;
                    return;
                }

                startButton.Content = "Stop";
                startButton.IsChecked = true;
            }
		}

        /// <summary>
        /// Recomputes SupportedChannelFlag as the channels every selected client offers, then drops
        /// input and output selections it no longer allows.
        /// </summary>
        void ControlCenter_SelectionChanged(object sender, List<StatusListItem> selectedItems)
        {
            // figure out the intersection of the supported output channel flags
            ulong outChFlag = 0;
            // A null list leaves the mask at 0.
            if (selectedItems != null)
            {
                int count = 0;
                // Starting from all 64 bits set lets the AND keep only channels common to all
                // clients; profiles 0b0111 and 0b0110 give 0b0110.
                outChFlag = ulong.MaxValue;
                foreach (var item in selectedItems)
                {
                    // One locked client makes the whole mask 0.
                    if (item.IsLocked)
                    {
                        outChFlag = 0;
                        break;
                    }
                    outChFlag &= item.Client.Profile.AvailableOutChFlag;
                    count++;
                }

                // Without this an empty list would leave the mask at ulong.MaxValue.
                if (count == 0)
                {
                    outChFlag = 0;
                }
            }

            SupportedChannelFlag = outChFlag;

            // Pruning is skipped when a non-empty selection yields 0, from a locked client or
            // disjoint profiles, so checked buttons then keep their state.
            if (selectedItems == null || selectedItems.Count == 0 ||
                SupportedChannelFlag != 0)
            {
                // With an empty selection the mask is 0, so any selected input is dropped here.
                if (selectedInputCh >= 0 &&
                    ((1UL << selectedInputCh) & SupportedChannelFlag) == 0)
                {
                    RadioButton rb = inputChGrid.Children[selectedInputCh] as RadioButton;
                    rb.IsChecked = false;
                    selectedInputCh = -1;
                }

                for (int i = 0; i < outputChGrid.Children.Count; i++)
                {
                    ToggleButton tb = outputChGrid.Children[i] as ToggleButton;
                    if (tb != null)
                    {
                        // Unchecked buttons are left alone, so this step can only remove outputs,
                        // never add them.
                        if (tb.IsChecked.Value)
                        {
                            tb.IsChecked = (SupportedChannelFlag & (1UL << i)) != 0;
                        }
                    }
                }
            }

            // Runs whether or not pruning happened, so command buttons always reflect the new
            // mask.
            UpdateFunctionControls();
        }
    }
}
