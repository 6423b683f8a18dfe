/*
 * A toggle button that opens an attached context menu directly beneath itself when clicked. The
 * constructor binds IsChecked to the menu's IsOpen, so the button looks pressed exactly while the
 * menu is open.
 */
using iExplorer;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace iExplorer
{
    internal class MPDropDownButton : ToggleButton
    {
        // A drop down contextual menu to be shown when the button is clicked
        public static readonly DependencyProperty DropDownProperty =
            DependencyProperty.Register("DropDown", typeof(ContextMenu), typeof(MPDropDownButton),
              new UIPropertyMetadata(null));

        public MPDropDownButton()
        {
            // The path starts at this button's DropDown property, so the binding also follows a
            // menu that is assigned later.
            Binding isCheckedBinding = new Binding("DropDown.IsOpen");
            isCheckedBinding.Source = this;
            SetBinding(IsCheckedProperty, isCheckedBinding);
        }

        public ContextMenu DropDown
        {
            get { return (ContextMenu)GetValue(DropDownProperty); }
            set { SetValue(DropDownProperty, value); }
        }

        /// <summary>
        /// The base OnClick is not called, so the button never toggles itself; IsChecked changes
        /// only through the IsOpen binding, and with no menu set a click does nothing.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDown != null)
            {
                DropDown.PlacementTarget = this;
                DropDown.Placement = PlacementMode.Bottom;
                DropDown.IsOpen = true;
            }
        }
    }
}
