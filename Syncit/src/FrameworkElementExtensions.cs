namespace Syncit
{
    using System.Windows;

    public static class FrameworkElementExtensions
    {
        /// <summary>
        /// The resource found from the element, or the fallback when there is none.
        /// </summary>
        public static object TryFindResourceEx(this FrameworkElement element, object resourceKey, object fallback)
        {
            return element.TryFindResource(resourceKey) ?? fallback;
        }
    }
}
