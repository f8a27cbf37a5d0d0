/*
 * Extends a WPF Window with bindable switches for closing, minimizing, maximizing and resizing,
 * and with a custom system menu. On Loaded it hooks a message procedure into the window's
 * HwndSource and trims the native system menu. Restore, Move and Size are always removed, Maximize
 * and Minimize only when their switches are off, and an About entry is added if asked for.
 * WM_SYSTEMMENU is answered by showing that menu at the given point and posting the chosen command
 * back as WM_SYSCOMMAND. The About command is caught in the same procedure and routed to the
 * overridable OnSystemMenuAbout. With CanClose false, closing only hides the window and the system
 * menu is left alone.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace CustomControls
{
    public class CustomWindow : Window
    {
        /// <summary>
        /// Win32 message, menu-flag and system-command values passed to the user32 calls below.
        /// IDM_ABOUT is this class's own command ID for the About entry.
        /// </summary>
        private const int WM_SYSTEMMENU         = 0x0313;
        private const int WM_SYSCOMMAND         = 0x112;
        private const int TPM_RETURNCMD         = 0x100;
        private const int MF_BYCOMMAND          = 0x000;
        private const int MF_SEPARATOR          = 0x800;
        private const int MF_STRING             = 0x000;
        private const int IDM_ABOUT             = 1000;

        private const int SC_RESTORE            = 0xF120;              
        private const int SC_MOVE               = 0xF010;
        private const int SC_SIZE               = 0xF000;
        private const int SC_MINIMIZE           = 0xF020;
        private const int SC_MAXIMIZE           = 0xF030;
        private const int SC_CLOSE              = 0xF060;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern int TrackPopupMenu(IntPtr hMenu, uint uFlags, int x, int y, 
            int nReserved, IntPtr hWnd, IntPtr prcRect);

        [DllImport("user32.dll")]
        public static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

        [DllImport("user32.dll")]
        private static extern bool AppendMenu(IntPtr hMenu, int wFlags, int wIdNewItem, string lpNewItem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);


        public CustomWindow()
        {
            // The style lives in the application resources (App.xaml merges WindowCustomBorderStyle.xaml).
            SetResourceReference(StyleProperty, "CustomWindowStyle");
            // The hook and the system menu both need the native handle, so that work waits for
            // Loaded.
            Loaded += new RoutedEventHandler(CustomWindow_Loaded);
        }

        public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(
            "CanClose", typeof(bool), typeof(CustomWindow), new PropertyMetadata(true, CanCloseChanged));

        public static readonly DependencyProperty CanMinimizeProperty = DependencyProperty.Register(
            "CanMinimize", typeof(bool), typeof(CustomWindow), new PropertyMetadata(true, CanMinimizeChanged));

        public static readonly DependencyProperty CanMaximizeProperty = DependencyProperty.Register(
           "CanMaximize", typeof(bool), typeof(CustomWindow), new PropertyMetadata(true, CanMaximizeChanged));

        public static readonly DependencyProperty CanResizeProperty = DependencyProperty.Register(
            "CanResize", typeof(bool), typeof(CustomWindow), new PropertyMetadata(true, CanResizeChanged));

        public static readonly DependencyProperty NeedAboutSystemMenuProperty = DependencyProperty.Register(
           "NeedAboutSystemMenu", typeof(bool), typeof(CustomWindow), new PropertyMetadata(false, NeedAboutSystemMenuChanged));

        public bool CanClose
        {
            get { return (bool)GetValue(CanCloseProperty); }
            set { SetValue(CanCloseProperty, value); }
        }

        public bool CanMinimize
        {
            get { return (bool)GetValue(CanMinimizeProperty); }
            set { SetValue(CanMinimizeProperty, value); }
        }

        public bool CanMaximize
        {
            get { return (bool)GetValue(CanMaximizeProperty); }
            set { SetValue(CanMaximizeProperty, value); }
        }

        public bool CanResize
        {
            get { return (bool)GetValue(CanResizeProperty); }
            set { SetValue(CanResizeProperty, value); }
        }

        public bool NeedAboutSystemMenu
        {
            get { return (bool)GetValue(NeedAboutSystemMenuProperty); }
            set { SetValue(NeedAboutSystemMenuProperty, value); }
        }

        private static void CanCloseChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            CustomWindow wnd = obj as CustomWindow;
            wnd.CanClose = (bool)args.NewValue;
        }

        private static void CanMinimizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            CustomWindow wnd = obj as CustomWindow;
            wnd.CanMinimize = (bool)args.NewValue;
        }

        private static void CanMaximizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            CustomWindow wnd = obj as CustomWindow;
            wnd.CanMaximize = (bool)args.NewValue;
        }

        private static void CanResizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            CustomWindow wnd = obj as CustomWindow;
            wnd.CanResize = (bool)args.NewValue;
        }

        private static void NeedAboutSystemMenuChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            CustomWindow wnd = obj as CustomWindow;
            wnd.NeedAboutSystemMenu = (bool)args.NewValue;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            if (! CanClose)
            {
                // Cancelling and then hiding keeps the window object alive, so the same instance
                // can be shown again later.
                e.Cancel = true;
                this.Hide();
            }
        }

        /// <summary>
        /// Runs once, from Loaded. The Can* and NeedAboutSystemMenu values read here are the ones
        /// in effect at load time, and later changes do not alter the native menu.
        /// </summary>
        protected virtual void InitSystemMenu()
        {
            if (!CanClose)
                return;

            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // With bRevert false, GetSystemMenu returns the window's own editable copy of the
            // menu, so deletions and additions apply to this window only.
            IntPtr hMenu = GetSystemMenu(handle, false);

            DeleteMenu(hMenu, SC_RESTORE, MF_BYCOMMAND);
            DeleteMenu(hMenu, SC_MOVE, MF_BYCOMMAND);
            DeleteMenu(hMenu, SC_SIZE, MF_BYCOMMAND);

            if (!CanMaximize)
                DeleteMenu(hMenu, SC_MAXIMIZE, MF_BYCOMMAND);

            if (!CanMinimize)
                DeleteMenu(hMenu, SC_MINIMIZE, MF_BYCOMMAND);

            if (NeedAboutSystemMenu)
            {
                // The separator goes first, then the About item with IDM_ABOUT, which WndProc
                // later picks up from WM_SYSCOMMAND. For a title "Main", the item reads "About
                // Main".
                AppendMenu(hMenu, MF_SEPARATOR, 0, string.Empty);

                AppendMenu(hMenu, MF_STRING, IDM_ABOUT, string.Format("About {0}", Title));
            }
        }

        protected virtual void OnSystemMenu(Point point)
        {
            if (!CanClose)
                return;

            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            IntPtr hMenu = GetSystemMenu(handle, false);

            // TPM_RETURNCMD makes TrackPopupMenu return the chosen command ID instead of sending
            // it, and it returns 0 when the menu is dismissed. Posting the result as WM_SYSCOMMAND
            // lets the system run standard commands and lets WndProc catch IDM_ABOUT.
            int cmd = TrackPopupMenu(hMenu, TPM_RETURNCMD, (int)point.X, (int)point.Y, 0, handle, IntPtr.Zero);
            PostMessage(handle, WM_SYSCOMMAND, cmd, 0);
        }

        protected virtual void OnSystemMenuAbout()
        {
        }

        void CustomWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            HwndSource source = HwndSource.FromHwnd(handle);
            // The hook lets this class see raw window messages that WPF does not surface as
            // events.
            source.AddHook(WndProc);

            InitSystemMenu();
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSTEMMENU)
            {
                // lParam packs the point. The low 16 bits are cast to short so negative x values
                // survive, and the shift gives y. For example, 0x00C8FFF6 gives x = -10 and y =
                // 200.
                OnSystemMenu(new Point((short)((int)lParam & 0xffff), (int)lParam >> 16));
                // Setting handled stops the message from reaching later hooks and default window
                // processing.
                handled = true;
            }
            else if(msg == WM_SYSCOMMAND)
            {
                int id = wParam.ToInt32();
                // Other system commands are left unhandled and take their normal course.
                if (id == IDM_ABOUT)
                {
                    OnSystemMenuAbout();
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }


    }
}
