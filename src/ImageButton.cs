/*
 * Adds an ImageSource dependency property to a button, so styles, templates or bindings can supply
 * each button's image; the CLR property wraps GetValue and SetValue over a default of null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace iExplorer
{
    internal class ImageButton : Button
    {
        public static readonly DependencyProperty ImageSourceProperty;

        static ImageButton()
        {
            ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ImageButton), new UIPropertyMetadata(null));
        }

        public ImageSource ImageSource
        {
            get
            {
                return (ImageSource)GetValue(ImageSourceProperty);
            }
            set
            {
                SetValue(ImageSourceProperty, value);
            }
        }
    }
}
