/*
 * Mirrors one client for data binding by copying its frame id, lock state, alias and seventeen
 * channel strings into properties. Each property raises PropertyChanged only when its value
 * actually changes. The constructor and Update take a fresh snapshot from the client, so an
 * existing item can be refreshed in place and bindings see only the fields that differ.
 */
using System;
using System.Text;
using System.ComponentModel;

namespace ControlPanels
{
    public class StatusListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The constructor goes through Update, so a null client throws before any property is set.
        /// </summary>
        public StatusListItem(Communications.FENDABEXClient client)
        {
            Update(client);
        }

        public Communications.FENDABEXClient Client { get; private set; }

        private byte frameId;

        public byte FrameId
        {
            get { return frameId; }
            set
            {
                // Equal values return early, so repeated Update calls with unchanged client data
                // raise no notifications.
                if (frameId == value)
                {
                    return;
                }

                frameId = value;
                OnPropertyChanged(this, "FrameId");
            }
        }

        private bool isLocked;

        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                if (isLocked == value)
                {
                    return;
                }

                isLocked = value;
                OnPropertyChanged(this, "IsLocked");
            }
        }

        private System.String name;

        public System.String Name
        {
            get { return name; }
            set
            {
                if (name == value)
                {
                    return;
                }

                name = value;
                OnPropertyChanged(this, "Name");
            }
        }

        /// <summary>
        /// The array is fixed at 17 slots. UpdateChannels fills every slot, so the client's
        /// VideoChannels must have at least 17 entries.
        /// </summary>
        private System.String[] channels = new System.String[17];

        public System.String this[int i]
        {
            get
            {
                return channels[i];
            }
            set
            {
                // An index outside 0 to 16 throws IndexOutOfRangeException.
                if (channels[i] == value)
                {
                    return;
                }
                channels[i] = value;
                // "Item[]" is the property name WPF bindings watch for indexers, so every indexed
                // binding re-reads its slot. The changed index itself is not reported.
                OnPropertyChanged(this, "Item[]");
            }
        }

        public void Update(Communications.FENDABEXClient client)
        {
            // Client is replaced before the other properties change, so handlers reacting to those
            // events already see the new client.
            Client = client;
            FrameId = client.FrameId.Value;
            IsLocked = client.IsLocked;
            Name = client.Alias;
            UpdateChannels(client);
        }

        public void UpdateChannels(Communications.FENDABEXClient client)
        {
            // The binding converter is called directly. Its result is cast with as, so a
            // non-string result stores null in that slot.
            var converter = new UIHelpers.FENDABEXVideoChannelsToChannelStringConverter();
            for (var i = 0; i < channels.Length; i++)
            {
                this[i] = converter.Convert(client.VideoChannels[i], typeof(string), null, System.Globalization.CultureInfo.InvariantCulture) as string;
            }
        }
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(Object sender, String propertyName)
        {
            // The event is null while nothing is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
