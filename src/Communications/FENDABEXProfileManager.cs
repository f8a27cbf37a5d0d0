/*
 * Keeps a lock-protected map from model ID to FENDABEXProfile behind a lazily created singleton.
 * Callers asking for the same model get the same object until ClearConfigs empties the map.
 */
using System;

namespace Communications
{
    /// <summary>
    /// Caches one FENDABEXProfile per model ID, created on first request and then shared.
    /// </summary>
    public sealed class FENDABEXProfileManager
    {
        private object syncObj = new object();
        private System.Collections.Generic.Dictionary<int, FENDABEXProfile> profiles = new System.Collections.Generic.Dictionary<int, FENDABEXProfile>();
        private const int DummyProfileModelId = 255;
        public FENDABEXProfileManager()
        {
            // The profile for model 255 is created here; after ClearConfigs, DummyProfile creates
            // it again.
            this.GetProfile(DummyProfileModelId);
        }

        #region Singleton
        private static object syncRoot = new Object();
        private static FENDABEXProfileManager instance = null;
        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two racing threads from both creating one.
        /// </summary>
        public static FENDABEXProfileManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new FENDABEXProfileManager();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        public FENDABEXProfile DummyProfile
        {
            get
            {
                return this.GetProfile(DummyProfileModelId);
            }
        }

        /// <summary>
        /// Profiles already handed out are kept by their holders; later requests get new instances.
        /// </summary>
        public void ClearConfigs()
        {
            lock (this.syncObj)
            {
                this.profiles.Clear();
            }
        }

        public FENDABEXProfile GetProfile(int modelId)
        {
            lock (this.syncObj)
            {
                FENDABEXProfile profile;
                // Example: GetProfile(7) called twice returns one object; after ClearConfigs, a
                // third call creates a fresh one.
                if (this.profiles.TryGetValue(modelId, out profile) == false)
                {
                    profile = new FENDABEXProfile(modelId);
                    this.profiles.Add(modelId, profile);
                }
                return profile;
            }
        }
    }
}
