/*
 * Holds the state of one video channel and judges it connected whenever InputChId differs from the
 * profile's DisconnectedInputChId.
 */
namespace Communications
{
    public sealed class FENDABEXVideoChannels
    {
        public FENDABEXVideoChannels()
        {
            // Field initializers run before the constructor body, so this call passes the
            // DummyProfile set on the field below.
            Initialize(profile);
        }

        public FENDABEXVideoChannels(FENDABEXProfile profile)
        {
            Initialize(profile);
        }

        #region Properties

        public bool IsSupported { get; set; }

        public int ChannelId { get; set; }

        public int InputChId { get; set; }

        public bool IsConnected
        {
            get
            {
                return (InputChId != profile.DisconnectedInputChId);
            }
        }
        #endregion

        #region Members
        FENDABEXProfile profile = FENDABEXProfileManager.Instance.DummyProfile;

        /// <summary>
        /// Resets the channel to unsupported, channel 0 and disconnected, so IsConnected is false
        /// afterwards.
        /// </summary>
        public void Initialize(FENDABEXProfile profile)
        {
            this.profile = profile;
            IsSupported = false;
            ChannelId = 0;
            InputChId = profile.DisconnectedInputChId;
        }

        #endregion
    }
}
