using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using CustomControls;
using UIHelpers;

namespace CustomWindowStyle
{
    /// <summary>
    /// Interaction logic for WindowCustomBorderStyle.xaml
    /// </summary>
    public partial class WindowCustomBorderStyle : ResourceDictionary
    {
        /// <summary>
        /// Posted with the cursor's screen position to open the window's system menu from the
        /// custom title bar.
        /// </summary>
        const uint WM_SYSTEMMENU = 0x313;
        /// <summary>
        /// Set by a title-bar double-click so the MouseMove that follows the maximize or restore
        /// does not start the drag-out-of-maximized path.
        /// </summary>
        private bool shouldIgnoreMouseMoveOnBorderOnce = false;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool GetCursorPos(out POINT pt);

        /// <summary>
        /// Sequential layout keeps X then Y, matching the native two-int point that GetCursorPos
        /// fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
            public POINT(Int32 x, Int32 y)
            {
                X = x; Y = y;
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern int PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        public WindowCustomBorderStyle()
        {
            this.InitializeComponent();
        }

        #region Button Callbacks

        /// <summary>
        /// Closes the top-level window that contains the button.
        /// </summary>
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            // Get the control that raised the event.
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            // These handlers are wired inside the Window template, so the sender's TemplatedParent
            // is the window. For any other parent the handler does nothing.
            if (window == null)
            {
                return;
            }
            window.Close();
        }

        /// <summary>
        /// Minimizes the top-level window that contains the button.
        /// </summary>
        private void MinimizeWindow(object sender, RoutedEventArgs e)
        {
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            if (window == null)
            {
                return;
            }
            window.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Maximizes or restores the top-level window that contains the button.
        /// </summary>
        private void MaximizeWindow(object sender, RoutedEventArgs e)
        {
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            if (window == null)
            {
                return;
            }

            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
            else
            {
                window.Focus();
                window.WindowState = WindowState.Maximized;
            }
        }

        #endregion

        #region Resize

        /// <summary>
        /// Updates the current size and location of the window when it is resized.
        /// </summary>
        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            if (window == null)
            {
                return;
            }
            
            UpdateWindowConstraints(window);
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Attaches a window resizer to the window resize grips.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unlike the other handlers this is a direct cast, so it throws if the templated
            // parent is something other than a Window.
            Window window = (Window)((FrameworkElement)sender).TemplatedParent;
            
            UpdateWindowConstraints(window);

            CustomWindow customWindow = window as CustomWindow;

            bool appliesWindowResize = true;
            if (customWindow != null)
            {
                // Both names must exist in the template. FindName returns null otherwise, and the
                // Visibility assignments below would then throw.
                Button maxButton = (Button)customWindow.Template.FindName("MaximizeButton",customWindow);
                Button minButton = (Button)customWindow.Template.FindName("MinimizeButton",customWindow);

                // Manage visibility of the Maximize and Minimize buttons based on the window's properties.
                if (!customWindow.CanMaximize && !customWindow.CanMinimize)
                {
                    // window resize style does not apply to maximize and minimize
                    maxButton.Visibility = Visibility.Collapsed;
                    minButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Otherwise allow Maximize / Minimize buttons even if controls are disabled
                    maxButton.Visibility = Visibility.Visible;
                    maxButton.IsEnabled = customWindow.CanMaximize; 
                    minButton.Visibility = Visibility.Visible;
                    minButton.IsEnabled = customWindow.CanMinimize; 

                    // ResizeMode is replaced whenever minimizing is allowed, whatever it was
                    // before. Border resizing through the grips is decided separately by
                    // CanResize.
                    if (customWindow.CanMinimize)
                    {
                        customWindow.ResizeMode = ResizeMode.CanMinimize;
                    }
                }

                // Plain Window instances always get the resize grips.
                appliesWindowResize = customWindow.CanResize;
            }

            if (appliesWindowResize)
            {
                // Assign a window resizer helper to each of the resize grip elements.
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("topSizeGrip", window), WindowResizer.ResizeDirection.Top);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("topLeftSizeGrip", window), WindowResizer.ResizeDirection.TopLeft);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("topRightSizeGrip", window), WindowResizer.ResizeDirection.TopRight);

                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("leftSizeGripH", window), WindowResizer.ResizeDirection.Left);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("leftSizeGrip", window), WindowResizer.ResizeDirection.Left);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("rightSizeGripH", window), WindowResizer.ResizeDirection.Right);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("rightSizeGrip", window), WindowResizer.ResizeDirection.Right);

                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("bottomLeftSizeGrip", window), WindowResizer.ResizeDirection.BottomLeft);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("bottomSizeGrip", window), WindowResizer.ResizeDirection.Bottom);
                UIHelpers.WindowResizer.SetDirection((System.Windows.Shapes.Rectangle)window.Template.FindName("bottomRightSizeGrip", window), WindowResizer.ResizeDirection.BottomRight);
            }
        }

        #endregion

        #region Title Bar

        /// <summary>
        /// Implements double-click to maximize/restore and drag to move on the window title bar.
        /// </summary>
        private void OnBorderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            if (window == null)
            {
                return;
            }

            // A double-click toggles maximize and restore, but for a CustomWindow only when
            // CanMaximize is set.
            if (e.ClickCount == 2)
            {
                CustomWindow customWindow = window as CustomWindow;
                if (customWindow == null || customWindow.CanMaximize)
                {
                    shouldIgnoreMouseMoveOnBorderOnce = true;
                    MaximizeWindow(sender, e);
                }

            }
            else
            {
                try
                {
                    // DragMove works only while the left button is down, so a click that is
                    // already released returns before calling it. Any exception from DragMove is
                    // dropped.
                    if (e.ButtonState == MouseButtonState.Released)
                        return;
                    window.DragMove();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Handles the mouse moving over the title bar.
        /// </summary>
        private void OnBorderMouseMove(object sender, MouseEventArgs e)
        {
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            if (window != null && !shouldIgnoreMouseMoveOnBorderOnce)
            {
                CustomWindow custWindow = window as CustomWindow;
                if (custWindow == null || custWindow.CanMaximize)
                {
                    // Dragging the title bar of a maximized window restores it and keeps the
                    // cursor at the same fraction of the width. Example: width 1920 and mouse X
                    // 960 give 0.5; with an 800-wide restore size the offset is 400 and Left
                    // becomes 560. Top becomes 0, since offsetY equals mouseY.
                    if (e.LeftButton == MouseButtonState.Pressed && window.WindowState == WindowState.Maximized)
                    {
                        Size windowSize = new Size(window.ActualWidth, window.ActualHeight);
                        Size restoreSize = window.RestoreBounds.Size;

                        //remember scaling before restoring
                        double mouseX = e.GetPosition(window).X;
                        double mouseY = e.GetPosition(window).Y;
                        double horzPercentage = mouseX / windowSize.Width;
                        double offsetY = mouseY;

                        window.WindowState = WindowState.Normal;

                        //remember new sizing
                        double newOffsetX = (restoreSize.Width * horzPercentage); //restore the offset to the appropriate percentage of the new width
                        window.Left = mouseX - newOffsetX;
                        window.Top = mouseY - offsetY;
                        window.DragMove();
                    }
                }
            }
            // Cleared on every move, so the double-click suppression lasts exactly one MouseMove.
            shouldIgnoreMouseMoveOnBorderOnce = false;
        }


        private void OnBorderMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Window window = ((FrameworkElement)sender).TemplatedParent as Window;
            if (window == null)
            {
                return;
            }
            POINT p;
            GetCursorPos(out p);
            IntPtr hWnd = new WindowInteropHelper(window).Handle;
            // lParam packs X into the low 16 bits and Y into the high 16 bits. Example: X=300 and
            // Y=200 give 300 | (200 << 16) = 13107500. X is masked, so a negative X does not fill
            // the Y half with sign bits.
            PostMessage(hWnd, WM_SYSTEMMENU, 0, (p.X & 0xFFFF) | (p.Y << 16));
        }

        #endregion

        #region Private Methods

        private void UpdateWindowConstraints(Window window)
        {

        }

        #endregion      
    }
}
