/*
 * Helpers over the front operation service: one finds the bonus payment type by a loose name
 * match, and three show on-screen error, warning or info messages under a fixed sender name. Each
 * message level has its own default timeout, and every shown message is logged. The message
 * helpers catch and log every exception, so a failed display never reaches the caller.
 */
namespace Plugin.EvbeNor.App.Extensions
{
    using System;
    using System.Linq;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Payments;
    using Serilog;

    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Accepted names for the bonus payment type, compared after spaces are removed and case is
        /// lowered on both sides.
        /// </summary>
        private static readonly string[] PaymentTypesNames =
            {
                "Бонусы BeInTouch", "BeInTouch - Бонусы", "Бонусы SelfCheckIn"
            };

        /// <summary>
        /// Получить тип оплаты бонусами.
        /// </summary>
        /// <param name="operation"> Сервис операций.</param>
        /// <returns> Тип оплаты <see cref="IPaymentType"/>.</returns>
        public static IPaymentType GetBonusPaymentType(this IOperationService operation)
        {
            // A type named "бонусы  selfcheckin" matches "Бонусы SelfCheckIn", because both become
            // "бонусыselfcheckin".
            var paymentTypesNames = PaymentTypesNames.Select(item => item.Replace(" ", "").ToLower());

            // This query is lazy, so Any, Count, First and Single below each enumerate it again
            // and call GetPaymentTypes again.
            var paymentTypes = operation.GetPaymentTypes()
                .Where(item => paymentTypesNames.Contains(item.Name.Replace(" ", "").ToLower()));

            // When nothing matches, the full list of available names is logged and null is
            // returned, so callers must handle a null payment type.
            if (!paymentTypes.Any())
            {
                Log.Error("Не удалось найти бонусный тип оплаты. Доступные наименования типов оплат: {@PaymentTypeNames}.", operation.GetPaymentTypes().Select(item => item.Name));
                return null;
            }

            // With several matches, the first one is still returned after logging, so Single below
            // is reached only when there is exactly one match.
            if (paymentTypes.Count() > 1)
            {
                Log.Error("Было найдено больше одного типа оплат с подходящим названием. Доступные наименования типов оплат: {@PaymentTypeNames}.", operation.GetPaymentTypes().Select(item => item.Name));
                return paymentTypes.First();
            }

            return paymentTypes.Single();
        }

        /// <summary>
        /// Shows an error for 8 seconds by default and does nothing when the service is null or the
        /// message is blank.
        /// </summary>
        public static void AddErrorMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout = timeout ?? TimeSpan.FromSeconds(8);
                if (operationService == null) return;
                if (string.IsNullOrWhiteSpace(message)) return;
                // This call passes three arguments (message, sender and timeout), so it binds to
                // the service's own method rather than recursing into this extension, which takes
                // two.
                operationService.AddErrorMessage(message, "BeInTouch", timeout);
                Log.Information("Notification [ERROR] {Sender} {Timeout}: {Message}", "BeInTouch", timeout, message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as AddErrorMessage, at the notification level with a 2-second default.
        /// </summary>
        public static void AddNotificationMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout = timeout ?? TimeSpan.FromSeconds(2);
                if (operationService == null) return;
                if (string.IsNullOrWhiteSpace(message)) return;
                operationService.AddNotificationMessage(message, "BeInTouch", timeout);
                Log.Information("Notification [INFO] {Sender} {Timeout}: {Message}", "BeInTouch", timeout, message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as AddErrorMessage, at the warning level with a 4-second default.
        /// </summary>
        public static void AddWarningMessage(this IOperationService operationService, string message, TimeSpan? timeout = null)
        {
            try
            {
                timeout = timeout ?? TimeSpan.FromSeconds(4);
                if (operationService == null) return;
                if (string.IsNullOrWhiteSpace(message)) return;
                operationService.AddWarningMessage(message, "BeInTouch", timeout);
                Log.Information("Notification [WARN] {Sender} {Timeout}: {Message}", "BeInTouch", timeout, message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to display message {Message} on screen due to error: {ErrorMessage}", message, e.Message);
            }
        }
    }
}
