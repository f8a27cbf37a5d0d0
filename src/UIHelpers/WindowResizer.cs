namespace UIHelpers
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Shapes;

    /// <summary>
    /// Turns a rectangle into a resize grip: dragging it with the left button resizes the window
    /// that holds it in the rectangle's direction, never below the window's MinWidth and
    /// MinHeight.
    /// </summary>
    public static class WindowResizer
    {
        public enum ResizeDirection
        {
            Top,
            TopLeft,
            TopRight,
            Left,
            Right,
            BottomLeft,
            Bottom,
            BottomRight
        }

        private static readonly DependencyProperty DirectionProperty = DependencyProperty.RegisterAttached(
            "Direction", typeof(ResizeDirection), typeof(WindowResizer));

        // Only one grip can hold the mouse capture at a time, so one set of drag values is enough.
        private static Point dragStartPoint;
        private static Rect dragStartBounds;

        public static void SetDirection(Rectangle rectangle, ResizeDirection direction)
        {
            rectangle.SetValue(DirectionProperty, direction);

            // Removing first keeps a second call for the same grip from adding the handlers twice.
            rectangle.MouseLeftButtonDown -= Rectangle_MouseLeftButtonDown;
            rectangle.MouseMove -= Rectangle_MouseMove;
            rectangle.MouseLeftButtonUp -= Rectangle_MouseLeftButtonUp;
            rectangle.MouseLeftButtonDown += Rectangle_MouseLeftButtonDown;
            rectangle.MouseMove += Rectangle_MouseMove;
            rectangle.MouseLeftButtonUp += Rectangle_MouseLeftButtonUp;
        }

        private static void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Rectangle rectangle = (Rectangle)sender;
            Window window = Window.GetWindow(rectangle);
            // A maximized or minimized window has no border to drag.
            if (window == null || window.WindowState != WindowState.Normal)
            {
                return;
            }

            // Width and Height set below would otherwise be overridden by SizeToContent.
            window.SizeToContent = SizeToContent.Manual;
            dragStartPoint = GetScreenPoint(window, e);
            dragStartBounds = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
            rectangle.CaptureMouse();
            e.Handled = true;
        }

        private static void Rectangle_MouseMove(object sender, MouseEventArgs e)
        {
            Rectangle rectangle = (Rectangle)sender;
            if (!rectangle.IsMouseCaptured)
            {
                return;
            }
            Window window = Window.GetWindow(rectangle);
            if (window == null)
            {
                return;
            }

            Point point = GetScreenPoint(window, e);
            double dx = point.X - dragStartPoint.X;
            double dy = point.Y - dragStartPoint.Y;

            ResizeDirection direction = (ResizeDirection)rectangle.GetValue(DirectionProperty);
            switch (direction)
            {
                case ResizeDirection.Left:
                case ResizeDirection.TopLeft:
                case ResizeDirection.BottomLeft:
                    {
                        // The right edge stays where it was.
                        double width = Math.Max(window.MinWidth, dragStartBounds.Width - dx);
                        window.Left = dragStartBounds.Right - width;
                        window.Width = width;
                    }
                    break;
                case ResizeDirection.Right:
                case ResizeDirection.TopRight:
                case ResizeDirection.BottomRight:
                    window.Width = Math.Max(window.MinWidth, dragStartBounds.Width + dx);
                    break;
            }
            switch (direction)
            {
                case ResizeDirection.Top:
                case ResizeDirection.TopLeft:
                case ResizeDirection.TopRight:
                    {
                        // The bottom edge stays where it was.
                        double height = Math.Max(window.MinHeight, dragStartBounds.Height - dy);
                        window.Top = dragStartBounds.Bottom - height;
                        window.Height = height;
                    }
                    break;
                case ResizeDirection.Bottom:
                case ResizeDirection.BottomLeft:
                case ResizeDirection.BottomRight:
                    window.Height = Math.Max(window.MinHeight, dragStartBounds.Height + dy);
                    break;
            }
            e.Handled = true;
        }

        private static void Rectangle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Rectangle rectangle = (Rectangle)sender;
            if (rectangle.IsMouseCaptured)
            {
                rectangle.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The mouse position in device-independent screen units: the position inside the window
        /// plus the window's own Left and Top, which are in the same units.
        /// </summary>
        private static Point GetScreenPoint(Window window, MouseEventArgs e)
        {
            Point position = e.GetPosition(window);
            return new Point(window.Left + position.X, window.Top + position.Y);
        }
    }
}
