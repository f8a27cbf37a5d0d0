/*
 * Round-trips each settings class through files in a temporary folder for each instance, and
 * Dispose deletes that folder. Missing files exercise the default fallback of Load. The clone
 * tests follow how an edited copy is compared with the current settings and then saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using ApplicationSettings;
using Connectivity;
using Xunit;

namespace CydeVik.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets a new GUID and its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "CydeVikTests" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        private string PathOf(string name)
        {
            // The Settings subfolder does not exist yet, so every Save also checks that the
            // directory gets created.
            return Path.Combine(folder, "Settings", name + ".settings");
        }

        [Fact]
        public void ConnectionSettingsSaveLoadAndTheMenuClonePattern()
        {
            // Loading a missing file with the fallback gives the defaults, a serial connection and
            // port 5000, while without the fallback Load returns null.
            ConnectionSettings current = ConnectionSettings.Load(PathOf("Missing"), true);
            Assert.Equal(ConnectionType.Serial, current.ConnectionType);
            Assert.Equal(5000, current.NetworkServerPort);
            Assert.Null(ConnectionSettings.Load(PathOf("Missing")));

            // The Connection menu edits a clone; an unchanged clone is equal and is not saved.
            ConnectionSettings edited = current.Clone() as ConnectionSettings;
            Assert.True(edited.Equals(current));
            edited.ConnectionType = ConnectionType.Network;
            edited.NetworkServerPort = 6000;
            Assert.False(edited.Equals(current));
            Assert.Equal(ConnectionType.Serial, current.ConnectionType);

            edited.Save(PathOf("Connection"));
            ConnectionSettings loaded = ConnectionSettings.Load(PathOf("Connection"), true);
            // The loaded object is a new instance, so this passes through the field-by-field
            // Equals and not through reference identity.
            Assert.True(loaded.Equals(edited));
        }

        [Fact]
        public void FrameIdFilterSaveLoadAndTheMenuClonePattern()
        {
            FIDFilterSettings current = FIDFilterSettings.Load(PathOf("Missing"), true);
            Assert.False(current.UserFrameIdFilter);
            Assert.Equal(16, current.Filter.Count);

            FIDFilterSettings edited = current.Clone() as FIDFilterSettings;
            // This class is compared with == and != here. After the clone the two Filter lists are
            // separate, so removing items from the clone leaves 16 in the original.
            Assert.True(edited == current);
            edited.UserFrameIdFilter = true;
            edited.Filter.RemoveAll(x => x > 3);
            Assert.True(edited != current);
            Assert.Equal(16, current.Filter.Count);

            edited.Save(PathOf("FIDFilter"));
            FIDFilterSettings loaded = FIDFilterSettings.Load(PathOf("FIDFilter"));
            // RemoveAll on the sixteen default entries leaves 0 to 3, and these survive the save
            // and the load.
            Assert.Equal(new List<int> { 0, 1, 2, 3 }, loaded.Filter);
            Assert.True(loaded.Equals(edited));
        }

        [Fact]
        public void FrameIdFilterValidateFillsAnEmptyFilterAndSorts()
        {
            FIDFilterSettings settings = new FIDFilterSettings { Filter = new List<int>() };
            // An empty filter is refilled with sixteen entries, while a non-empty one is only
            // sorted.
            settings.Validate();
            Assert.Equal(16, settings.Filter.Count);

            settings.Filter = new List<int> { 9, 2, 5 };
            settings.Validate();
            Assert.Equal(new List<int> { 2, 5, 9 }, settings.Filter);
        }

        [Fact]
        public void DeviceSettingsAreStoredAndFoundByMac()
        {
            // This instance is built with null and saved to its own path, so it is separate from
            // the shared Settings.ClientSettings.
            ClientSettings settings = new ClientSettings(null);
            settings.Add(new ClientInfo { MacAddress = "020000000001", Name = "Studio A", IsLocked = true });
            settings.Add(new ClientInfo { MacAddress = "020000000002" });
            settings.Save(PathOf("Clients"));

            ClientSettings loaded = ClientSettings.Load(PathOf("Clients"), true);
            Assert.Equal(-1, loaded.FindIndex(PhysicalAddress.Parse("02-00-00-00-00-03")));
            int index = loaded.FindIndex(PhysicalAddress.Parse("02-00-00-00-00-01"));
            Assert.Equal(0, index);
            Assert.Equal("Studio A", loaded.GetAt(index).Name);
            Assert.True(loaded.GetAt(index).IsLocked);
            // Removing index 0 moves the second device down to index 0.
            loaded.RemoveAt(index);
            Assert.Equal(0, loaded.FindIndex(PhysicalAddress.Parse("02-00-00-00-00-02")));
        }

        [Fact]
        public void LayoutSaveAndLoad()
        {
            // The fallback layout starts with a Width of 0.
            LayoutSettings layout = LayoutSettings.Load(PathOf("Missing"), true);
            Assert.Equal(0, layout.Width);
            layout.Left = 10;
            layout.Top = 20;
            layout.Width = 800;
            layout.Height = 600;
            layout.IsMaximized = true;
            layout.ColumnWidths = new List<double> { 300, 5, 500 };
            layout.Save(PathOf("Layout"));

            LayoutSettings loaded = LayoutSettings.Load(PathOf("Layout"));
            Assert.Equal(800, loaded.Width);
            Assert.Equal(20, loaded.Top);
            Assert.True(loaded.IsMaximized);
            Assert.Equal(new List<double> { 300, 5, 500 }, loaded.ColumnWidths);
        }
    }
}
