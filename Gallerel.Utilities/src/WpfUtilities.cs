/*
 * Provides WPF helpers: a design-mode flag that is always false, a depth-first visual-tree search,
 * and conversion of GDI bitmaps and file icons to BitmapSource. TurnRecognizesAccessKeyOff relies
 * on FindVisualChild, and FilePathToAssociatedIconImageSource relies on ToBitmapSource. The image
 * helpers return null instead of throwing for the exceptions they catch.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Gallerel.Utilities.PInvoke;

namespace Gallerel.Utilities
{
    public static class WpfUtilities
    {
        public static bool IsInDesignMode
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Searches depth first: each child is tested before its own subtree, and the first match
        /// in that order wins. A null root or no match gives null.
        /// </summary>
        public static TChildItem FindVisualChild<TChildItem>(DependencyObject obj)
            where TChildItem : DependencyObject
        {
            if (obj == null)
                return null;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);

                var item = child as TChildItem;
                if (item != null)
                    return item;

                //recursively drill down the tree
                var childOfChild = FindVisualChild<TChildItem>(child);

                if (childOfChild != null)
                    return childOfChild;
            }

            return null;
        }
        /// <summary>
        /// Only the first ContentPresenter found is changed, so underscores in its content show as
        /// text instead of marking an access key. Nothing happens until the visual tree has been
        /// built.
        /// </summary>
        public static void TurnRecognizesAccessKeyOff(DependencyObject dependencyObject)
        {
            var cp = FindVisualChild<ContentPresenter>(dependencyObject);
            if (cp != null)
                cp.RecognizesAccessKey = false;
        }
        public static void CheckInPropertyExist(string propertyName, object propOwner = null)
        {
        }
        public static BitmapSource ToBitmapSource(System.Drawing.Bitmap source)
        {
            // GetHbitmap creates a GDI handle, and the finally block frees it whether or not
            // conversion succeeds.
            IntPtr ip = source.GetHbitmap();
            BitmapSource bs;
            try
            {
                bs = Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Win32Exception)
            {
                bs = null;
            }
            finally
            {
                Gdi32.DeleteObject(ip);
            }

            return bs;
        }
        /// <summary>
        /// Any exception from icon extraction or conversion, such as one for a missing file, gives
        /// null.
        /// </summary>
        public static BitmapSource FilePathToAssociatedIconImageSource(string path)
        {
            try
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon != null)
                {
                    return ToBitmapSource(icon.ToBitmap());
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
