/*
 * A Button that stores twelve image paths: a left, body and right slice for each of four states
 * (normal, hover, pressed and disabled). Each path is a dependency property, so styles, templates
 * and bindings can set it. Every property defaults to an empty string, requests a re-render when
 * it changes, and sends its changes through one shared callback that opens and then releases the
 * resource at the new path. The class draws nothing from these paths itself; they take effect only
 * where a style or template reads them.
 */
namespace CustomControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a button with image properties for each slice of its states.
    /// </summary>
    public class SlicedImageButton : Button
    {
        #region fields

        /// <summary>
        /// The name passed to Register must stay equal to the wrapper property name, because XAML
        /// attribute names are matched to the registered property by that name.
        /// </summary>
        public static readonly DependencyProperty NormalImageLeftProperty =
            DependencyProperty.Register("NormalImageLeft", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        /// <summary>
        /// AffectsRender means that setting this path invalidates the button's rendering, so a
        /// template that reads it is redrawn.
        /// </summary>
        public static readonly DependencyProperty NormalImageBodyProperty =
            DependencyProperty.Register("NormalImageBody", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        /// <summary>
        /// Each of the three slices of a state holds its own independent path; setting one never
        /// changes the other two.
        /// </summary>
        public static readonly DependencyProperty NormalImageRightProperty =
            DependencyProperty.Register("NormalImageRight", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        /// <summary>
        /// The Hover group repeats the Normal metadata exactly. The shared callback never inspects
        /// e.Property, so it behaves the same whichever of the twelve properties changed.
        /// </summary>
        public static readonly DependencyProperty HoverImageLeftProperty =
            DependencyProperty.Register("HoverImageLeft", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        /// <summary>
        /// Like every slice, this uses string.Empty as its default, and the callback returns early
        /// for that default.
        /// </summary>
        public static readonly DependencyProperty HoverImageBodyProperty =
            DependencyProperty.Register("HoverImageBody", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        public static readonly DependencyProperty HoverImageRightProperty =
            DependencyProperty.Register("HoverImageRight", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        /// <summary>
        /// The Pressed group follows the same pattern; adding a new slice means registering it here
        /// with the same callback and writing a matching wrapper below.
        /// </summary>
        public static readonly DependencyProperty PressedImageLeftProperty =
            DependencyProperty.Register("PressedImageLeft", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        public static readonly DependencyProperty PressedImageBodyProperty =
            DependencyProperty.Register("PressedImageBody", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        public static readonly DependencyProperty PressedImageRightProperty =
            DependencyProperty.Register("PressedImageRight", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        /// <summary>
        /// The Disabled group completes the four states; all twelve registrations differ only in
        /// name.
        /// </summary>
        public static readonly DependencyProperty DisabledImageLeftProperty =
            DependencyProperty.Register("DisabledImageLeft", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        public static readonly DependencyProperty DisabledImageBodyProperty =
            DependencyProperty.Register("DisabledImageBody", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        public static readonly DependencyProperty DisabledImageRightProperty =
            DependencyProperty.Register("DisabledImageRight", typeof(string), typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender,
                new PropertyChangedCallback(ImageSourceChanged)));

        #endregion // fields
    
        #region constructors
        /// <summary>
        /// The initialization of this class.
        /// </summary>
        static SlicedImageButton()
        {
            // Points the default style key at Button, so the theme supplies Button's default style
            // and template to this control.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SlicedImageButton),
                new FrameworkPropertyMetadata(typeof(Button)));
        }
        #endregion // constructors

        #region properties

        #region CLR properties

        /// <summary>
        /// The XAML loader and bindings call SetValue on the dependency property directly and may
        /// skip this setter, so any change logic belongs in ImageSourceChanged and not in these
        /// wrappers.
        /// </summary>
        public string NormalImageLeft
        {
            get
            {
                // The cast cannot fail because the property is registered as string. It returns
                // the empty-string default when unset, and null only if null was assigned
                // explicitly.
                return (string)GetValue(NormalImageLeftProperty);
            }
            set
            {
                SetValue(NormalImageLeftProperty, value);
            }
        }

        public string NormalImageBody
        {
            get
            {
                return (string)GetValue(NormalImageBodyProperty);
            }
            set
            {
                SetValue(NormalImageBodyProperty, value);
            }
        }

        public string NormalImageRight
        {
            get
            {
                return (string)GetValue(NormalImageRightProperty);
            }
            set
            {
                SetValue(NormalImageRightProperty, value);
            }
        }

        /// <summary>
        /// The Hover wrappers mirror the Normal ones; each reads or writes only its own registered
        /// property.
        /// </summary>
        public string HoverImageLeft
        {
            get
            {
                return (string)GetValue(HoverImageLeftProperty);
            }
            set
            {
                SetValue(HoverImageLeftProperty, value);
            }
        }

        public string HoverImageBody
        {
            get
            {
                return (string)GetValue(HoverImageBodyProperty);
            }
            set
            {
                SetValue(HoverImageBodyProperty, value);
            }
        }

        public string HoverImageRight
        {
            get
            {
                return (string)GetValue(HoverImageRightProperty);
            }
            set
            {
                SetValue(HoverImageRightProperty, value);
            }
        }

        /// <summary>
        /// The Pressed wrappers follow the same get and set pattern as the other states.
        /// </summary>
        public string PressedImageLeft
        {
            get
            {
                return (string)GetValue(PressedImageLeftProperty);
            }
            set
            {
                SetValue(PressedImageLeftProperty, value);
            }
        }

        public string PressedImageBody
        {
            get
            {
                return (string)GetValue(PressedImageBodyProperty);
            }
            set
            {
                SetValue(PressedImageBodyProperty, value);
            }
        }

        public string PressedImageRight
        {
            get
            {
                return (string)GetValue(PressedImageRightProperty);
            }
            set
            {
                SetValue(PressedImageRightProperty, value);
            }
        }

        /// <summary>
        /// The Disabled wrappers complete the set; the class itself never reads these values.
        /// </summary>
        public string DisabledImageLeft
        {
            get
            {
                return (string)GetValue(DisabledImageLeftProperty);
            }
            set
            {
                SetValue(DisabledImageLeftProperty, value);
            }
        }

        public string DisabledImageBody
        {
            get
            {
                return (string)GetValue(DisabledImageBodyProperty);
            }
            set
            {
                SetValue(DisabledImageBodyProperty, value);
            }
        }

        public string DisabledImageRight
        {
            get
            {
                return (string)GetValue(DisabledImageRightProperty);
            }
            set
            {
                SetValue(DisabledImageRightProperty, value);
            }
        }

        #endregion // CLR Properties

        #endregion // properties
        
        #region methods
        /// <summary>
        /// Looks up the resource stream of a newly assigned image path and closes it again.
        /// </summary>
        private static void ImageSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // A null or empty new value, which includes the default and a clear, is ignored
            // without any lookup.
            string path = e.NewValue as string;
            
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // new Uri(path) needs an absolute URI such as a pack URI; relative text throws
            // UriFormatException out of the property set. Any exception from the resource lookup
            // also propagates to whoever set the property.
            System.Windows.Resources.StreamResourceInfo sri = Application.GetResourceStream(new Uri(path));
            if (sri != null)
            {
                // Only a non-null result has its stream disposed; nothing is stored, so the lookup
                // leaves no state behind.
                sri.Stream.Dispose();
            }
        }
        #endregion // methods
    }
}
