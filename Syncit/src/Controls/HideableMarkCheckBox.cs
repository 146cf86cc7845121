/*
 * A CheckBox that adds a CheckMarkVisibility dependency property, defaulting to Visible, and its
 * own toggle order.
 */
using System.Windows;
using System.Windows.Controls;

namespace Syncit.Controls
{
    public class HideableMarkCheckBox : CheckBox
    {

        public Visibility CheckMarkVisibility
        {
            get { return (Visibility)GetValue(CheckMarkVisibilityProperty); }
            set { SetValue(CheckMarkVisibilityProperty, value); }
        }

        public static readonly DependencyProperty CheckMarkVisibilityProperty =
           DependencyProperty.Register("CheckMarkVisibility", typeof(Visibility), typeof(HideableMarkCheckBox),
           new PropertyMetadata(Visibility.Visible));


        /// <summary>
        /// False becomes null when the box is three-state and true otherwise; true becomes false;
        /// null becomes true. A three-state box therefore cycles false, null, true, false.
        /// </summary>
        protected override void OnToggle()
        {
            var isChecked = IsChecked;
            if (isChecked != null && (!isChecked.Value))
            {
                IsChecked = IsThreeState ? null : (bool?)true;
            }
            else
            {
                IsChecked = !IsChecked.HasValue;
            }
        }
    }
}
