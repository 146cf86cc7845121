/*
 * Runs an action on a WPF element immediately if it is already loaded; otherwise it runs once on
 * the next Loaded event, and the handler then removes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AnimatedGif
{
	public static class ExtensionMethods
	{
		public static void DoWhenLoaded<T>(this T element, Action<T> action)
			where T : FrameworkElement
		{
			if (element.IsLoaded)
				action(element);
			else
			{
				RoutedEventHandler handler = null;
				handler = (sender, e) =>
				{
					element.Loaded -= handler;
					action(element);
				};
				element.Loaded += handler;
			}
		}
	}
}
