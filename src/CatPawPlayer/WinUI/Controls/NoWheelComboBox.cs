using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace CatPawPlayer.WinUI.Controls
{
    public class NoWheelComboBox : ComboBox
    {
        /// <summary>
        /// While closed the wheel is not handled here, so scrolling over the combo box reaches the
        /// surrounding ScrollViewer instead of changing the selection.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerRoutedEventArgs e)
        {
            // Only handle wheel if dropdown is OPEN and user explicitly scrolls ON the list
            // But here we just want to BLOCK the ComboBox from changing selection when closed.
            // When closed (IsDropDownOpen == false), we do nothing (don't call base), so event bubbles up to ScrollViewer.
            if (!IsDropDownOpen) return;
            
            // If open, let the user scroll the list items if they want
            base.OnPointerWheelChanged(e);
        }
    }
}
