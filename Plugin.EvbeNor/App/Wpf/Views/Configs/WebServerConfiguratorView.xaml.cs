/*
 * Lets the user change the web server's port and demo settings. The constructor fills the controls
 * from PluginContext.WebServerConfig. The port box's text handler enables saving only while the
 * port parses. The save handler asks for permission, writes the config on a worker thread,
 * restarts the web server on the new port and closes the window. The address list is only shown;
 * nothing here writes it back.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Wpf.Views.Configs
{
    /// <summary>
    ///     Окно настройки веб-сервера: адреса, порт, демо-режим
    /// </summary>
    public partial class WebServerConfiguratorView : Window
    {
        private readonly IViewManager _viewManager;

        public WebServerConfiguratorView(IViewManager viewManager)
        {
            _viewManager = viewManager;

            InitializeComponent();
            CultureHelper.SetLanguageDictionary(this);

            var config = PluginContext.WebServerConfig;
            // Ips may be null; an empty array is shown in that case.
            IpsList.ItemsSource = config.Ips ?? new string[0];
            PortBox.Text = config.Port.ToString();
            EnabledDemoBox.IsChecked = config.EnabledDemo;
            DemoIpBox.Text = config.DemoIp ?? string.Empty;
        }

        private bool TryGetPort(out int port)
        {
            // Accepts only whole numbers from 1 to 65535 after trimming. For example " 8080 "
            // passes, while 0, 70000 or an empty box fail.
            return int.TryParse(PortBox.Text?.Trim(), out port) && port > 0 && port <= 65535;
        }

        private void PortBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var isValid = TryGetPort(out _);
            PortErrorText.Visibility = isValid ? Visibility.Collapsed : Visibility.Visible;
            SaveButton.IsEnabled = isValid;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The port is checked again here, so the value passed on below is always in range.
            if (!TryGetPort(out var port))
            {
                return;
            }

            try
            {
                // If the permission popup returns false, nothing is saved and the window stays
                // open.
                if (!_viewManager.ShowCheckPermissionPopup(this))
                {
                    StatusText.Text = GetText("string_no_permission");
                    return;
                }

                // The button stays disabled while the save runs. On success the window closes; on
                // failure the catch re-enables it only if the port is still valid.
                SaveButton.IsEnabled = false;
                StatusText.Text = GetText("string_saving");

                // Control values are read here on the UI thread, because the Task.Run body runs on
                // a worker thread where WPF controls can't be accessed.
                var enabledDemo = EnabledDemoBox.IsChecked == true;
                var demoIp = DemoIpBox.Text?.Trim() ?? string.Empty;
                await Task.Run(() =>
                {
                    var config = PluginContext.WebServerConfig;
                    // Only Port, EnabledDemo and DemoIp are set before Save, and Restart then gets
                    // the same new port.
                    config.Port = port;
                    config.EnabledDemo = enabledDemo;
                    config.DemoIp = demoIp;
                    new WebServerConfigHelper().Save(config);
                    PluginContext.WebServerHandler.Restart(port);
                });

                // Reached only when both the save and the restart finished without throwing.
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось сохранить настройки веб-сервера: {ErrorMessage}", ex.Message);
                StatusText.Text = GetText("string_save_failed") + ": " + ex.Message;
                SaveButton.IsEnabled = TryGetPort(out _);
            }
        }

        /// <summary>
        /// Returns the key itself when no string resource has that name, so a missing translation
        /// shows as its key.
        /// </summary>
        private string GetText(string key) => TryFindResource(key) as string ?? key;

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
