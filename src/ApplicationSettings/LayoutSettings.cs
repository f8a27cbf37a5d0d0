using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Utilities;

namespace ApplicationSettings
{
    /// <summary>
    /// The main window's place, size and state, and the widths of its grid columns. Only plain
    /// numbers are stored, so the file and this class load without WPF.
    /// </summary>
    [Serializable]
    public sealed class LayoutSettings : ISettings
    {
        public LayoutSettings()
        {
        }

        public double Left { get; set; }
        public double Top { get; set; }

        /// <summary>
        /// 0 means no size has been stored yet.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public bool IsMaximized { get; set; }
        public List<double> ColumnWidths { get; set; }

        /// <summary>
        /// Any failure while reading gives null, or the default settings when loadDefaultIfFails
        /// is set.
        /// </summary>
        public static LayoutSettings Load(string filePathName, bool loadDefaultIfFails = false)
        {
            try
            {
                return XmlHelper.XmlDeserializeFromFile<LayoutSettings>(filePathName);
            }
            catch (Exception)
            {
                if (loadDefaultIfFails)
                {
                    LayoutSettings defSettings = new LayoutSettings();

                    defSettings.LoadDefault();

                    return defSettings;
                }

                return null;
            }
        }

        public void LoadDefault()
        {
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
            IsMaximized = false;
            ColumnWidths = new List<double>();
        }

        /// <summary>
        /// Creates the target directory first, so the file can be written on first save.
        /// </summary>
        public void Save(string filePathName)
        {
            string directoryPath = System.IO.Path.GetDirectoryName(filePathName);

            // A plain file name has no directory part and is saved in the current directory.
            if (directoryPath.Length != 0 && ! System.IO.Directory.Exists(directoryPath))
                System.IO.Directory.CreateDirectory(directoryPath);

            XmlHelper.XmlSerializeToFile<LayoutSettings>(filePathName, this);
        }

        /// <summary>
        /// Without a stored size the window keeps the given one and is centred on the screen. Star
        /// columns get their stored widths as star weights, so their proportions come back.
        /// </summary>
        public void RestoreWindowLayout(Window window, Grid grid, double defaultWidth, double defaultHeight)
        {
            if (Width > 0 && Height > 0)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = Left;
                window.Top = Top;
                window.Width = Width;
                window.Height = Height;
            }
            else
            {
                window.Width = defaultWidth;
                window.Height = defaultHeight;
                window.Left = (SystemParameters.WorkArea.Width - defaultWidth) / 2;
                window.Top = (SystemParameters.WorkArea.Height - defaultHeight) / 2;
            }

            if (IsMaximized)
            {
                window.WindowState = WindowState.Maximized;
            }

            if (ColumnWidths == null)
            {
                return;
            }

            for (int i = 0; i < Math.Min(ColumnWidths.Count, grid.ColumnDefinitions.Count); i++)
            {
                if (grid.ColumnDefinitions[i].Width.IsStar && ColumnWidths[i] > 0)
                {
                    grid.ColumnDefinitions[i].Width = new GridLength(ColumnWidths[i], GridUnitType.Star);
                }
            }
        }

        /// <summary>
        /// A maximized or minimized window keeps the bounds it will restore to.
        /// </summary>
        public void Update(Window window, Grid grid)
        {
            IsMaximized = window.WindowState == WindowState.Maximized;
            Rect bounds = window.WindowState != WindowState.Normal ? window.RestoreBounds : new Rect(window.Left, window.Top, window.Width, window.Height);
            Left = bounds.Left;
            Top = bounds.Top;
            Width = bounds.Width;
            Height = bounds.Height;
            ColumnWidths = grid.ColumnDefinitions.Select(x => x.ActualWidth).ToList();
        }
    }
}
