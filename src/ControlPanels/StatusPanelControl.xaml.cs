using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.Specialized;
using System.Linq;
using Utilities;
using Communications;


namespace ControlPanels
{
	public partial class StatusPanelControl : UserControl
	{
		bool ignoreLockCheckBoxChange;

		public StatusPanelControl()
		{
			InitializeComponent();
			this.clientListView.DataContext = ControlCenter.Instance;
			ControlCenter.Instance.StatusList.CollectionChanged += new NotifyCollectionChangedEventHandler(StatusList_CollectionChanged);
		}

		private void ContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			ContextMenu menu = sender as ContextMenu;
			for (int i = 0; i < menu.Items.Count; i++)
			{
				MenuItem menuItem = menu.Items[i] as MenuItem;
				if (menuItem != null)
				{
					// Setup is enabled only for exactly one selected row, and is disabled for none
					// or several.
					menuItem.IsEnabled = (this.clientListView.SelectedItems.Count == 1);
				}
			}
		}

		private void SetupMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem item = sender as MenuItem;
			DataGridRow clientRow = (item.Parent as ContextMenu).PlacementTarget as DataGridRow;
			StatusListItem listedClient = clientRow.Item as StatusListItem;

			ApplicationSettings.FENDABEXSettingsWindow win = new ApplicationSettings.FENDABEXSettingsWindow(listedClient.Client);
			win.Owner = Application.Current.MainWindow;
			win.ShowDialog();

			// Remove the listed client object if it has pending removal status from its list
			ControlCenter.Instance.CleanupRemovePendingClients(true);
		}

		private void ClientListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ControlCenter.Instance.UpdateItemSelection(this.clientListView.SelectedItems.Cast<StatusListItem>().ToList());
		}

		// Set the lock state based on whether or not we are clicking directly on the checkbox
		private void ClientListViewLockCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Check to see if we are doing a mulit-selection. If so we don't want to select just this one item
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			{
				// With Ctrl or Shift held, leave the click to the DataGrid so it can extend or
				// toggle the selection as usual.
				return;
			}

			// Get our DataGridCell object
			DataGridCell cell = sender as DataGridCell;
			if (cell != null && !cell.IsEditing && !cell.IsReadOnly)
			{
				if (!cell.IsFocused)
				{
					cell.Focus();
				}

				// If we have a multiple selection, set the lock on all the checkboxes to the fliped Lock state
				if (clientListView.SelectedItems.Count > 1 && cell.IsSelected)
				{
					try
					{
						// The batch call below can raise Checked/Unchecked on the bound
						// checkboxes; this flag makes ClientListView_CheckChanged ignore them so
						// items aren't locked again one by one.
						ignoreLockCheckBoxChange = true;

						CheckBox lockCheckBox = cell.Content as CheckBox;
						// Every selected item gets the opposite of the clicked cell's current
						// state, even items whose state already differed.
						ControlCenter.Instance.SetLockState(this.clientListView.SelectedItems.Cast<StatusListItem>().ToList(), !lockCheckBox.IsChecked.Value);
						// Handling the click stops the clicked checkbox from toggling itself again
						// after the group change.
						e.Handled = true;
					}
					finally
					{
						ignoreLockCheckBoxChange = false;
					}
				}

				// Select the row if necessary
				DataGrid owningGrid = Utilities.Utility.FindVisualParent<DataGrid>(cell);
				if (owningGrid != null)
				{
					// With the default FullRow unit, the whole row is selected so a click on the
					// lock cell also selects its unit.
					if (owningGrid.SelectionUnit != DataGridSelectionUnit.FullRow)
					{
						if (!cell.IsSelected)
						{
							cell.IsSelected = true;
						}
					}
					else
					{
						DataGridRow row = Utilities.Utility.FindVisualParent<DataGridRow>(cell);
						if (row != null && !row.IsSelected)
						{
							row.IsSelected = true;
						}
					}
				}
			}
		}

		private void ClientListView_CheckChanged(object sender, RoutedEventArgs e)
		{
			if (ignoreLockCheckBoxChange)
			{
				return;
			}

			DataGridCell senderCell = sender as DataGridCell;

			CheckBox checkBox = senderCell.Content as CheckBox;
			DataGridRow row = Utilities.Utility.FindVisualParent<DataGridRow>(senderCell);
			StatusListItem listedItem = row.Item as StatusListItem;

			ControlCenter.Instance.SetLockState(listedItem, checkBox.IsChecked.Value);
		}

		// Disable editing of client name if it's locked
		private void ClientListView_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			// DisplayIndex is 0-based
			if (e.Column.DisplayIndex == 2)
			{
				StatusListItem listedClient = (e.Row.Item as StatusListItem);
				if (listedClient.IsLocked)
				{
					e.Cancel = true;
				}
			}
		}

		private void ClientListView_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			// DisplayIndex is 0-based
			if (e.Column.DisplayIndex == 2)
			{
				StatusListItem listedClient = (e.Row.Item as StatusListItem);
				TextBox textBox = e.EditingElement as TextBox;

				if (e.EditAction == DataGridEditAction.Cancel)
				{
					textBox.Text = listedClient.Name;
					return;
				}

				// Whitespace-only input trims to empty, so "   " is treated like a cleared name.
				string newClientAlias = (textBox.Text == null) ? string.Empty : textBox.Text.Trim();
				if (string.IsNullOrEmpty(newClientAlias))
				{
					// Empty alias, so we auto-name it
					textBox.Text = FENDABEXClient.GetDefaultClientName(listedClient.Client.FrameId.Value);
				}
				else
				{
					// Don't attempt to update if the alias didn't change
					if (newClientAlias.CompareTo(listedClient.Client.Alias) == 0)
					{
						return;
					}
					else if (newClientAlias.Equals(FENDABEXClient.GetDefaultClientName(listedClient.Client.FrameId.Value), StringComparison.OrdinalIgnoreCase))
					{
						// If the new name is same as the default name, we just remove the alias
						newClientAlias = string.Empty;
					}
					else if (FENDABEXClient.IsReservedClientName(newClientAlias))
					{
						Window win = Utility.FindVisualParent<Window>(this);
						MessageBox.Show(win,
										String.Format("'{0}' is reserved. Please use another name.", newClientAlias),
										"Rename",
										MessageBoxButton.OK,
										MessageBoxImage.Warning);
						// Cancelling keeps the cell in edit mode so the name can be corrected.
						e.Cancel = true;
						return;
					}
				}
				ControlCenter.Instance.UpdateName(listedClient, newClientAlias);
			}
		}

		private void StatusList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				for (int i = 0; i < e.NewItems.Count; i++)
				{
					StatusListItem item = e.NewItems[i] as StatusListItem;
					lock (ControlCenter.Instance.SystemSetupLock)
					{
						// A newly added busy unit becomes the only selection, and if several are
						// added, the last one wins.
						if (item.Client.IsBusy)
						{
							clientListView.SelectedItems.Clear();
							clientListView.SelectedItem = item;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Value converter to convert a ulong into a bool based on a bit flag.
	/// The parameter passed in the converter indicates which bit should convert to the boolean value.
	/// </summary>
	[ValueConversion(typeof(ulong), typeof(bool))]
	internal sealed class ChannelFlagToChannelEnableConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			ulong flags = (ulong)value;
			byte parameterByte = (byte)parameter;
			// Bit test, for example value 10 (binary 1010) with parameter 1 gives 10 & 2 = 2, so
			// true, and parameter 0 gives false. The parameter must be a boxed byte. For ulong, C#
			// uses only the low six bits of the shift count, so 64 acts like 0.
			return ((flags & (1UL << parameterByte)) != 0);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// No need to convert back
			throw new NotSupportedException();
		}

		#endregion
	}
}
