/*
 * Holds the frame-ID filter settings, an on/off flag plus a list of frame IDs, and reads and
 * writes them as a file through XmlHelper. Load deserializes the file and runs Validate, and on
 * any failure returns either defaults or null. LoadDefault always fills the list with every ID
 * from FENDABEXClient.FrameIdRange.Min to Max inclusive. Validate does the same when the list is
 * null or empty, and otherwise sorts it. Clone copies the list, so an edited copy can be checked
 * with Equals against the original before it replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Utilities;
using Communications;
using System.Runtime.Serialization;

namespace ApplicationSettings
{
    [Serializable]
    public sealed class FIDFilterSettings : ISettings, ICloneable, IEquatable<FIDFilterSettings>
    {
        public FIDFilterSettings()
        {
        }

        const int DefaultNetworkServerPort = 5000;

        public bool UserFrameIdFilter { get; set; }
        public List<int> Filter { get; set; }

        public static bool operator == (FIDFilterSettings s1, FIDFilterSettings s2)
        {
            // The casts to object keep these null checks from calling this operator again.
            // Object.Equals then returns true only when both sides are null.
            if ((object)s1 == null || (object)s2 == null)
                return Object.Equals(s1, s2);

            return s1.Equals(s2);
        }

        public static bool operator != (FIDFilterSettings s1, FIDFilterSettings s2)
        {
            if (s1 == null || s2 == null)
                return !Object.Equals(s1, s2);

            return !s1.Equals(s2);
        }

        /// <summary>
        /// Any exception lands in the catch, whether from reading, parsing or Validate. With
        /// loadDefaultIfFails false, the caller gets null instead of an exception.
        /// </summary>
        public static FIDFilterSettings Load(string filePathName, bool loadDefaultIfFails = false)
        {
            FIDFilterSettings settings;

            try
            {
                settings = XmlHelper.XmlDeserializeFromFile<FIDFilterSettings>(
                    filePathName);

                settings.Validate();

                return settings;
            }
            catch (Exception)
            {
                if (loadDefaultIfFails)
                {
                    FIDFilterSettings defSettings = new FIDFilterSettings();

                    defSettings.LoadDefault();

                    return defSettings;
                }

                return null;
            }
        }

        public void LoadDefault()
        {
            UserFrameIdFilter = false;

            Filter = new List<int>();

            for (int frameId = FENDABEXClient.FrameIdRange.Min; frameId <= FENDABEXClient.FrameIdRange.Max; frameId++)
                Filter.Add(frameId);
        }

        public void Save(string filePathName)
        {
            string directoryPath = System.IO.Path.GetDirectoryName(filePathName);

            // A plain file name has no directory part and is saved in the current directory.
            if (directoryPath.Length != 0 && ! System.IO.Directory.Exists(directoryPath))
                System.IO.Directory.CreateDirectory(directoryPath);
            
            Utilities.XmlHelper.XmlSerializeToFile<FIDFilterSettings>(filePathName, this);
        }

        public object Clone()
        {
            FIDFilterSettings clonedObj = this.MemberwiseClone() as FIDFilterSettings;

            // MemberwiseClone shares the list reference, so a new list is made here. Without it,
            // edits to the clone's Filter would also change the original.
            clonedObj.Filter = this.Filter.ToList();

            return clonedObj;
        }

        public bool Equals(FIDFilterSettings other)
        {
            if (other == null)
                return false;

            if (this.UserFrameIdFilter != other.UserFrameIdFilter ||
                (this.Filter == null && other.Filter != null) || 
                (this.Filter != null && other.Filter == null))
            {
                return false;
            }

            // At this point both lists are non-null or both are null. SequenceEqual compares in
            // order, so [2, 5] and [5, 2] differ unless Validate has sorted both.
            if (this.Filter != null && ! this.Filter.SequenceEqual(other.Filter))
                return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            FIDFilterSettings s = obj as FIDFilterSettings;
            
            if (s == null)
                return false;

            return Equals(s);
        }
        
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// A list of [9, 2, 5] becomes [2, 5, 9], and duplicates are kept. A null or empty list
        /// becomes the full range, so an empty filter never survives validation.
        /// </summary>
        public void Validate()
        {
            // If the filter becomes empty, it means filtering nothing.
            if (this.Filter == null || this.Filter.Count == 0)
            {
                this.Filter = new List<int>();

                for (int frameId = FENDABEXClient.FrameIdRange.Min; frameId <= FENDABEXClient.FrameIdRange.Max; frameId++)
                    this.Filter.Add(frameId);

                return;
            }

            // Sort the filter list following the order of ascending FIDs.
            this.Filter.Sort();
        }

        /// <summary>
        /// Runs Validate when a serializer that honors this attribute finishes. Load also calls
        /// Validate itself.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            Validate();
        }


    }
}
