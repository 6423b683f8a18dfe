using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace iExplorer
{
    internal class ImageButton : Button
    {
        // Token: 0x0400022F RID: 559
        public static readonly DependencyProperty ImageSourceProperty;

        // Token: 0x06000633 RID: 1587 RVA: 0x0002B728 File Offset: 0x00029928
        static ImageButton()
        {
            // Default is null, so the button shows no image until a source is set.
            ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ImageButton), new UIPropertyMetadata(null));
        }

        // Token: 0x17000080 RID: 128
        // (get) Token: 0x0600063E RID: 1598 RVA: 0x0002C350 File Offset: 0x0002A550
        // (set) Token: 0x0600063F RID: 1599 RVA: 0x0002C368 File Offset: 0x0002A568
        public ImageSource ImageSource
        {
            // Bindings and styles set the value without calling this wrapper, so logic added here
            // would be skipped.
            get
            {
                return (ImageSource)base.GetValue(ImageButton.ImageSourceProperty);
            }
            set
            {
                base.SetValue(ImageButton.ImageSourceProperty, value);
            }
        }
    }
}
