/*
 * A Window base with two bindable hooks. OnLoadedCommand is executed with the argument true when
 * Loaded fires, and the window closes when IsNeedToClose becomes true.
 */
using System.Windows;
using System.Windows.Input;

namespace Syncit.Controls
{
    public class WindowBase : Window
    {
        public ICommand OnLoadedCommand
        {
            get { return (ICommand)GetValue(OnLoadedCommandProperty); }
            set { SetValue(OnLoadedCommandProperty, value); }
        }

        public static readonly DependencyProperty OnLoadedCommandProperty =
                      DependencyProperty.Register("OnLoadedCommand", typeof(ICommand), typeof(WindowBase),
                      new PropertyMetadata(null));

        public bool IsNeedToClose
        {
            get { return (bool)GetValue(IsNeedToCloseProperty); }
            set { SetValue(IsNeedToCloseProperty, value); }
        }

        public static readonly DependencyProperty IsNeedToCloseProperty =
          DependencyProperty.Register("IsNeedToClose", typeof(bool), typeof(WindowBase),
          new PropertyMetadata(false, OnIsNeedToCloseChanged));


        public WindowBase()
        {
            Loaded += OnLoaded;
        }

        /// <summary>
        /// This callback runs only on an actual change. Setting the property to false does nothing,
        /// and setting true twice without a false in between triggers no second Close.
        /// </summary>
        private static void OnIsNeedToCloseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Window && (bool)e.NewValue)
                (d as Window).Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no command bound, loading does nothing.
            if (OnLoadedCommand != null)
                OnLoadedCommand.Execute(true);
        }
    }
}
