// Stand-in for the BiT client library's models (Clients.EvbeNor.Models): what the plug-in and the BiT cloud exchange, with the cloud's JSON names.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Clients.EvbeNor.Models
{
    public class EvbeNorSettings
    {
        public string AuthToken { get; set; }

        public Uri BaseUri { get; set; }
    }

    public class Credentials
    {
        [JsonProperty("login")]
        public string Login { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }

    public class ConnectResponse
    {
        [JsonProperty("is_success")]
        public bool IsSuccess { get; set; }

        [JsonProperty("restaurant_code")]
        public string RestaurantCode { get; set; }

        [JsonProperty("join_us_url")]
        public string JoinUsUrl { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("pos_enabled")]
        public bool PosEnabled { get; set; }

        [JsonProperty("pos_address")]
        public string PosAddress { get; set; }

        [JsonProperty("pos_port")]
        public int? PosPort { get; set; }

        [JsonProperty("credentials")]
        public string CredentialsString { get; set; }

        [JsonIgnore]
        public Credentials Credentials { get; set; }

        [JsonProperty("wallet_id")]
        public Guid? WalletId { get; set; }
    }

    public class DataObject
    {
        [JsonProperty("pos_credentials")]
        public string PosCredentials { get; set; }

        [JsonProperty("pos_address")]
        public string PosAddress { get; set; }

        [JsonProperty("pos_port")]
        public int? PosPort { get; set; }

        [JsonProperty("pos_enabled")]
        public bool PosEnabled { get; set; }

        [JsonProperty("pos_login")]
        public string PosLogin { get; set; }

        [JsonProperty("pos_password")]
        public string PosPassword { get; set; }
    }

    public class BonusLimitResult
    {
        [JsonProperty("errors")]
        public List<string> Errors { get; set; }
    }

    public class PaymentLimit
    {
        [JsonProperty("min_sum")]
        public decimal MinSum { get; set; }

        [JsonProperty("max_sum")]
        public decimal MaxSum { get; set; }
    }

    public class OrderItem
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("amount")]
        public decimal Amount { get; set; }
    }

    public class OrderPayment
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    public class Order
    {
        public Order(IOrder order)
        {
            Id = order.Id;
            Number = order.Number;
            Status = order.Status.ToString();
            Revision = order.Revision;
            OpenTime = order.OpenTime;
            CloseTime = order.CloseTime;
            Items = order.Items
                .OfType<IOrderProductItem>()
                .Where(item => !item.Deleted)
                .Select(item => new OrderItem { Id = item.Id, Name = item.Product?.Name, Price = item.Price, Amount = item.Amount })
                .ToList();
            Sum = Items.Sum(item => item.Price * item.Amount);
            Payments = order.Payments
                .Select(payment => new OrderPayment { Type = payment.Type?.Name, Sum = payment.Sum })
                .ToList();
        }

        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("number")]
        public int Number { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("revision")]
        public int Revision { get; set; }

        [JsonProperty("open_time")]
        public DateTime OpenTime { get; set; }

        [JsonProperty("close_time")]
        public DateTime? CloseTime { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; }

        [JsonProperty("payments")]
        public List<OrderPayment> Payments { get; set; }

        [JsonProperty("bill_code")]
        public string BillCode { get; set; }

        [JsonProperty("is_bonuses_spend")]
        public bool IsBonusesSpend { get; set; }

        [JsonProperty("payment_limit")]
        public PaymentLimit PaymentLimit { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonIgnore]
        public IClient Client { get; set; }
    }

    public class DeliveryOrder : Order
    {
        public DeliveryOrder(IDeliveryOrder order)
            : base(order)
        {
            Phone = order.Phone;
        }
    }
}
