/*
 * Shows the results of diagnostic checks that the caller supplies as a function. Each run calls
 * that function on a worker thread, turns the items into a list and binds it to the list control.
 * A run starts when the window loads and on each Refresh click, and the button is disabled until
 * the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Models;
using Serilog;

namespace Plugin.EvbeNor.App.Wpf.Views
{
    /// <summary>
    ///     Окно диагностики: проверки запускаются при показе окна и по кнопке 'Обновить'
    /// </summary>
    public partial class DiagnosticsMenuAppView : Window
    {
        private readonly Func<IEnumerable<DiagnosticsItem>> _diagnostics;

        public DiagnosticsMenuAppView(Func<IEnumerable<DiagnosticsItem>> diagnostics)
        {
            // A null function is rejected here instead of failing later on the worker thread.
            _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));

            InitializeComponent();
            CultureHelper.SetLanguageDictionary(this);

            Loaded += (sender, args) => RunDiagnostics();
        }

        private async void RunDiagnostics()
        {
            RefreshButton.IsEnabled = false;
            StatusText.Text = GetText("string_diagnostics_running");

            try
            {
                // ToList runs inside Task.Run, so a lazily evaluated sequence does its checks on
                // the worker thread and not later, when the list binds on the UI thread.
                var items = await Task.Run(() => _diagnostics().ToList());
                DiagnosticsList.ItemsSource = items;
                StatusText.Text = string.Empty;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Диагностика завершилась ошибкой: {ErrorMessage}", ex.Message);
                StatusText.Text = GetText("string_diagnostics_failed") + ": " + ex.Message;
            }
            finally
            {
                // Re-enabled in finally, so the button comes back after both success and failure.
                RefreshButton.IsEnabled = true;
            }
        }

        private string GetText(string key) => TryFindResource(key) as string ?? key;

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RunDiagnostics();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
