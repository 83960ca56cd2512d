/*
 * Shows a permission-check popup while the given window is temporarily minimized.
 */
using System.Windows;
using Resto.Front.Api.UI;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>
        /// Minimizes the window, asks for the "B_ADM" permission, and restores the window maximized
        /// in finally, so it comes back even if the popup throws. Returns true when the popup
        /// returns a result.
        /// </summary>
        public static bool ShowCheckPermissionPopup(this IViewManager viewManager, Window view)
        {
            try
            {
                view.Dispatcher.Invoke(() => { view.WindowState = WindowState.Minimized; });
                return viewManager.ShowCheckPermissionPopup("B_ADM", true, null) != null;
            }
            finally
            {
                view.Dispatcher.Invoke(() => { view.WindowState = WindowState.Maximized; });
            }
        }
    }
}
