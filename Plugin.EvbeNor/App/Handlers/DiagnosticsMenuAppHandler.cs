/*
 * Adds a BiT diagnostics button to the plugin menu and runs five independent checks: plugin user,
 * bonus payment type, BiT host, BiT token and POS access. Each check builds a DiagnosticsItem that
 * starts as Success and is switched to Error with a message when the condition fails or an
 * exception is thrown. Diagnostic collects the checks in a fixed order. The view receives
 * Diagnostic as a delegate rather than a finished list. When the cafe session opens and
 * OpenDiagnostic is set, the checks run once, and the view is opened only if at least one of them
 * reports Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using Plugin.EvbeNor.App.Enums;
using Plugin.EvbeNor.App.Extensions;
using Plugin.EvbeNor.App.Helpers;
using Plugin.EvbeNor.App.Models;
using Plugin.EvbeNor.App.Wpf.Views;
using RestSharp;
using Serilog;

namespace Plugin.EvbeNor.App.Handlers
{
    /// <summary>
    ///     Обработчик кнопки 'Диагностика' в бэк-офисе
    /// </summary>
    public sealed class DiagnosticsMenuAppHandler : IDisposable
    {
        /// <summary>
        /// Holds both the menu button registration and the session-opening subscription, so one
        /// Dispose removes both.
        /// </summary>
        private readonly IDisposable _subscription;

        /// <summary>
        /// Russian UI texts used as the item names and error messages of the checks below.
        /// </summary>
        private string BitDiagnosticsString => "Диагностика BiT";
        private string UserForPluginsString => "Настройка пользователя для плагинов";
        private string PluginUserNotFoundString => "Пользователь плагина не найден";
        private string SettingPaymentTypesString => "Настройка бонусного типа оплаты";
        private string BonusesPaymentTypeNotFoundString => "Не настроен тип оплаты для бонусных типов";
        private string HostBitAvailabilityString => "Доступность хоста BiT";
        private string CheckInternetConnectionString => "Проверьте свое интернет соединение";
        private string BitTokenString => "Корректность токена BiT";
        private string NotActualBitTokenString => "Необходимо получить актуальный авторизационный токен";
        private string PosAccessString => "Корректность доступа к POS";

        internal DiagnosticsMenuAppHandler()
        {
            var subscriptions = new CompositeDisposable();
            subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(BitDiagnosticsString, OpenBitDiagnosticsButton));
            subscriptions.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpening));
            _subscription = subscriptions;
        }

        private void CafeSessionOpening((Resto.Front.Api.IReceiptPrinter receiptPrinter, Resto.Front.Api.UI.IViewManager vm) arg)
        {
            if (PluginContext.PluginConfig.OpenDiagnostic)
            {
                // Diagnostic() builds its full list before Any() looks at it. All five checks
                // therefore run synchronously here, including the HTTP request and the reconnect,
                // even if the first item is already an error.
                if (Diagnostic().Any(item => item.Status == DiagnosticsStatus.Error))
                    OpenBitDiagnosticsButton((arg.vm, arg.receiptPrinter));
            }
        }

        /// <summary>
        ///     Обработчик кнопки 'Диагностика'
        /// </summary>
        private void OpenBitDiagnosticsButton((Resto.Front.Api.UI.IViewManager vm, Resto.Front.Api.IReceiptPrinter receiptPrinter) arg)
        {
            try
            {
                // The view is built by a factory lambda. Exceptions from showing it are logged
                // here instead of reaching the menu or notification caller.
                PluginContext.ViewSession.ShowView(() => new DiagnosticsMenuAppView(Diagnostic));
            }
            catch (Exception e)
            {
                Log.Error(e, e.Message);
            }
        }

        /// <summary>
        ///     Диагностика пользователя для плагинов
        /// </summary>
        private DiagnosticsItem DiagnosticUserForPlugins()
        {
            var auth = new DiagnosticsItem
            {
                Name = UserForPluginsString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };

            try
            {
                // Only a null Credentials value counts as a missing user. An exception thrown
                // while reading it is reported with its own message.
                if (PluginContext.Credentials == null)
                {
                    auth.Status = DiagnosticsStatus.Error;
                    auth.Information = PluginUserNotFoundString;
                }
            }
            catch (Exception e)
            {
                auth.Status = DiagnosticsStatus.Error;
                auth.Information = e.Message;
            }

            return auth;
        }

        /// <summary>
        ///     Диагностика настроек плагина
        /// </summary>
        private DiagnosticsItem DiagnosticBonusPaymentType()
        {
            var conf = new DiagnosticsItem
            {
                Name = SettingPaymentTypesString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                // If IsEnabled is anything but true, the lookup is skipped and the item stays
                // Success with an explanatory note.
                if (PluginContext.PosConfig.IsEnabled == true)
                {
                    if (PluginContext.Operations.GetBonusPaymentType() == null)
                    {
                        conf.Status = DiagnosticsStatus.Error;
                        conf.Information = BonusesPaymentTypeNotFoundString;
                    }
                }
                else
                {
                    conf.Information = "Работа с POS отключена, проверка пропущена";
                }
            }
            catch (Exception e)
            {
                conf.Status = DiagnosticsStatus.Error;
                conf.Information = e.Message;
            }

            return conf;
        }

        /// <summary>
        ///     Диагностика доступа к BiT
        /// </summary>
        private DiagnosticsItem DiagnosticHostBit()
        {
            var host = new DiagnosticsItem
            {
                Name = HostBitAvailabilityString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                using var restClient = new RestSharp.RestClient(PluginContext.EvbeNorConfig.Server);
                // A GET to the root of the configured server; only whether any response arrives
                // matters.
                var restRequest = new RestSharp.RestRequest("/", RestSharp.Method.Get);

                var response = restClient.Execute(restRequest);
                // A status code of 0 means no HTTP response was received. Any real status,
                // including 404 or 500, counts as the host being reachable.
                if (response.StatusCode == 0)
                {
                    host.Status = DiagnosticsStatus.Error;
                    host.Information = CheckInternetConnectionString;
                }
            }
            catch (Exception e)
            {
                host.Status = DiagnosticsStatus.Error;
                host.Information = e.Message;
            }

            return host;
        }

        /// <summary>
        ///     Диагностика токена BiT
        /// </summary>
        private DiagnosticsItem DiagnosticBitToken()
        {
            // This call sits outside the try block, so an exception here escapes this method and
            // aborts the whole Diagnostic list instead of becoming an Error item.
            EvbeNorConnectHelper.ClearConnect();
            var bitToken = new DiagnosticsItem
            {
                Name = BitTokenString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                var response = EvbeNorConnectHelper.Connect();
                // Only an explicit false marks the token as invalid; other failures arrive as
                // exceptions.
                if (response.IsSuccess == false)
                {
                    bitToken.Status = DiagnosticsStatus.Error;
                    bitToken.Information = NotActualBitTokenString;
                }
            }
            catch (Exception e)
            {
                bitToken.Status = DiagnosticsStatus.Error;
                bitToken.Information = e.Message;
            }

            return bitToken;
        }

        /// <summary>
        ///     Диагностика доступа к POS
        /// </summary>
        private DiagnosticsItem DiagnosticPos()
        {
            var posToken = new DiagnosticsItem
            {
                Name = PosAccessString,
                Status = DiagnosticsStatus.Success,
                Information = string.Empty
            };
            try
            {
                if (PluginContext.PosConfig.IsEnabled == true)
                {
                    if (string.IsNullOrWhiteSpace(PluginContext.PosAuthClient.GetToken()))
                    {
                        posToken.Status = DiagnosticsStatus.Error;
                        posToken.Information = "Не удалось получить доступ к POS";
                    }
                }
                else
                {
                    posToken.Information = "Работа с POS отключена, проверка пропущена";
                }
            }
            catch (NullReferenceException)
            {
                posToken.Status = DiagnosticsStatus.Error;
                posToken.Information = "Не удалось получить токен авторизации";
            }
            catch (Exception e)
            {
                posToken.Status = DiagnosticsStatus.Error;
                posToken.Information = e.Message;
            }

            return posToken;
        }

        /// <summary>
        ///     Метод диагностики
        /// </summary>
        private IEnumerable<DiagnosticsItem> Diagnostic()
        {
            // The list is built eagerly, so every call reruns all checks in this order. The token
            // check therefore always runs after the host check.
            return new List<DiagnosticsItem>
            {
                DiagnosticUserForPlugins(),
                DiagnosticBonusPaymentType(),
                DiagnosticHostBit(),
                DiagnosticBitToken(),
                DiagnosticPos()
            };
        }

        #region IDisposable Support

        /// <summary>
        ///     Вызываем очистку ресурсов
        /// </summary>
        public void Dispose()
        {
            // The class is sealed and has no finalizer, so it needs no Dispose(bool) overload.
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
