/*
 * Defines the JSON envelope the web server sends back, with a status that defaults to Completed
 * and optional error text. The generic form adds a typed result, and null error or result fields
 * are left out of the output. The payload types carry bonus and deposit payment limits, each in
 * its own envelope so one can fail while the other succeeds.
 */
namespace Plugin.EvbeNor.App.Handlers
{
    using Newtonsoft.Json;

    using RestSharp;

    using Resto.Front.Api.Data.Orders;

    public class TemplateResponce
    {
        [JsonProperty("ErrorMessage", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Only code in this assembly can set this; the handlers fill it with the exception type
        /// name.
        /// </summary>
        [JsonProperty("Error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; internal set; }

        [JsonProperty("Status")]
        public ResponseStatus Status { get; set; } = ResponseStatus.Completed;
    }

    public class TemplateResponce<T> : TemplateResponce
        where T : class
    {
        [JsonProperty("Result", NullValueHandling = NullValueHandling.Ignore)]
        public T Result { get; set; }
    }

    public class OrderToBillResult : OrderPaymentLimit
    {
        [JsonProperty("Order")]
        public IOrder Order { get; set; }
    }

    public class OrderPaymentLimit
    {
        [JsonProperty("PaymentLimit")]
        public TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> PaymentLimit { get; set; }

        [JsonProperty("DepositPaymentLimit")]
        public TemplateResponce<Clients.IikoCard.Pos.Models.PaymentLimit> DepositPaymentLimit { get; set; }
    }

    public class BonusesSpendData : OrderPaymentLimit
    {
        public IOrder Order { get; set; } // обязательно без JsonProperty атрибута, иначе сломается существующий функционал
    }
}
