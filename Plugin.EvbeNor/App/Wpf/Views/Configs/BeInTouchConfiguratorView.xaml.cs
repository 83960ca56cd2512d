/*
 * Configurator window for the BiT token. Its view model starts from the configured token, and the
 * error text drives both the error's visibility and the save button. Saving checks permission,
 * then stores the token in the config, saves it and restarts the action handler off the UI thread
 * before closing. A failure is logged and shown in the status text, and the window stays open.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Helpers.Config;
using Plugin.EvbeNor.App.Wpf.ViewModels;
using ReactiveUI;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.EvbeNor.App.Wpf.Views.Configs
{
    /// <summary>
    ///     Окно настройки BiT: токен плагина
    /// </summary>
    public partial class BeInTouchConfiguratorView : Window, IViewFor<BeInTouchConfiguratorViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel),
            typeof(BeInTouchConfiguratorViewModel),
            typeof(BeInTouchConfiguratorView));

        private readonly IViewManager _viewManager;
        private readonly CompositeDisposable _bindings = new CompositeDisposable();

        public BeInTouchConfiguratorView(IViewManager viewManager)
        {
            _viewManager = viewManager;

            InitializeComponent();
            CultureHelper.SetLanguageDictionary(this);

            ViewModel = new BeInTouchConfiguratorViewModel(PluginContext.EvbeNorConfig.Token);
            DataContext = ViewModel;

            // Текст ошибки виден, только когда он есть; сохранить можно, только когда его нет
            _bindings.Add(this.OneWayBind(ViewModel, vm => vm.TokenError, view => view.TokenErrorText.Visibility));
            // These string-to-Visibility and string-to-bool bindings need registered
            // IBindingTypeConverter instances, which ViewSession.ShowView registers before any
            // window factory runs.
            _bindings.Add(this.OneWayBind(ViewModel, vm => vm.TokenError, view => view.SaveButton.IsEnabled));

            // Disposing the bindings on close ends their subscriptions to the view model.
            Closed += (sender, args) => _bindings.Dispose();
        }

        public BeInTouchConfiguratorViewModel ViewModel
        {
            get => (BeInTouchConfiguratorViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (BeInTouchConfiguratorViewModel)value;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.IsTokenValid)
            {
                return;
            }

            try
            {
                if (!_viewManager.ShowCheckPermissionPopup(this))
                {
                    StatusText.Text = GetText("string_no_permission");
                    return;
                }

                // Disabled so a second click cannot start another save; the binding sets it again
                // on the next TokenError change.
                SaveButton.IsEnabled = false;
                StatusText.Text = GetText("string_saving");

                // Read on the window thread, because ViewModel is a dependency property and
                // reading it from the Task.Run worker would throw.
                var token = ViewModel.Token;
                await Task.Run(() =>
                {
                    PluginContext.EvbeNorConfig.Token = token;
                    new EvbeNorConfigHelper().Save(PluginContext.EvbeNorConfig);
                    PluginContext.ActionHandler.Restart();
                });

                // The await resumes on the window's dispatcher, so Close and the status updates
                // run on the window thread.
                Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Не удалось сохранить настройки BiT: {ErrorMessage}", ex.Message);
                StatusText.Text = GetText("string_save_failed") + ": " + ex.Message;
                SaveButton.IsEnabled = ViewModel.IsTokenValid;
            }
        }

        /// <summary>
        /// A missing resource key falls back to the key itself.
        /// </summary>
        private string GetText(string key) => TryFindResource(key) as string ?? key;

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
