/*
 * A ToggleButton with five image path properties for its normal, hover, pressed, disabled and
 * checked looks. Each is a string dependency property with an empty default and AffectsRender
 * metadata, and all five share one callback. The callback tries to open the named resource, so a
 * path that cannot be resolved fails at the moment it is assigned. The static constructor points
 * the default style key at ToggleButton.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace CustomControls
{
    public class ImageToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        /// <summary>
        /// The changed callback runs however the value is set, whether from XAML, a style, a
        /// binding or the CLR setter below, so the path check applies to every route. AffectsRender
        /// asks WPF to redraw the control after each change.
        /// </summary>
        public static readonly DependencyProperty NormalImageProperty =
            DependencyProperty.Register("NormalImage",
                                        typeof(string),
                                        typeof(ImageToggleButton),
                                        new FrameworkPropertyMetadata(
                                            string.Empty,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            new PropertyChangedCallback(ImageToggleButton.ImageSourceChanged)
                                            ));

        public static readonly DependencyProperty HoverImageProperty =
            DependencyProperty.Register("HoverImage",
                                        typeof(string),
                                        typeof(ImageToggleButton),
                                        new FrameworkPropertyMetadata(
                                            string.Empty,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            new PropertyChangedCallback(ImageToggleButton.ImageSourceChanged)
                                            ));

        public static readonly DependencyProperty PressedImageProperty =
            DependencyProperty.Register("PressedImage",
                                        typeof(string),
                                        typeof(ImageToggleButton),
                                        new FrameworkPropertyMetadata(
                                            string.Empty,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            new PropertyChangedCallback(ImageToggleButton.ImageSourceChanged)
                                            ));

        public static readonly DependencyProperty DisabledImageProperty =
            DependencyProperty.Register("DisabledImage",
                                        typeof(string),
                                        typeof(ImageToggleButton),
                                        new FrameworkPropertyMetadata(
                                            string.Empty,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            new PropertyChangedCallback(ImageToggleButton.ImageSourceChanged)
                                            ));

        public static readonly DependencyProperty CheckedImageProperty =
            DependencyProperty.Register("CheckedImage",
                                        typeof(string),
                                        typeof(ImageToggleButton),
                                        new FrameworkPropertyMetadata(
                                            string.Empty,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            new PropertyChangedCallback(ImageToggleButton.ImageSourceChanged)
                                            ));

        static ImageToggleButton()
        {
            // With the default style key set to ToggleButton, the theme style for a plain
            // ToggleButton is used unless a style targeting ImageToggleButton is supplied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImageToggleButton),
                new FrameworkPropertyMetadata(typeof(System.Windows.Controls.Primitives.ToggleButton)));
        }

        //---------------------------------------------------------------------
        //Properties
        //---------------------------------------------------------------------
        public string NormalImage
        {
            // The wrappers only call GetValue and SetValue. WPF can set these values without going
            // through them, so per-change logic belongs in ImageSourceChanged, not here.
            get { return (string)base.GetValue(NormalImageProperty); }
            set { base.SetValue(NormalImageProperty, value); }
        }

        public string HoverImage
        {
            get { return (string)base.GetValue(HoverImageProperty); }
            set { base.SetValue(HoverImageProperty, value); }
        }

        public string PressedImage
        {
            get { return (string)base.GetValue(PressedImageProperty); }
            set { base.SetValue(PressedImageProperty, value); }
        }

        public string DisabledImage
        {
            get { return (string)base.GetValue(DisabledImageProperty); }
            set { base.SetValue(DisabledImageProperty, value); }
        }

        public string CheckedImage
        {
            get { return (string)base.GetValue(CheckedImageProperty); }
            set { base.SetValue(CheckedImageProperty, value); }
        }

        // Properties metadata
        private static void ImageSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            string newValue = e.NewValue as string;
            // A null or empty value ends the check, so the empty default or a cleared image is
            // accepted without a resource lookup.
            if (string.IsNullOrEmpty(newValue)) return;

            // The stream is only closed again. The call only makes a bad value fail while the
            // property is being set. new Uri accepts only an absolute URI, so a relative path throws
            // from the setter. Any exception from GetResourceStream also goes out through the setter.
            System.Windows.Resources.StreamResourceInfo sri = System.Windows.Application.GetResourceStream(new Uri(newValue));
            if (sri != null) sri.Stream.Dispose();
        }

    }
}
