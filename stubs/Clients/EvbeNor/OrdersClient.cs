// Stand-in for the BiT client library's orders client: sends orders, guests, bonus limits and deletions to the in-process BiT cloud.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Clients.EvbeNor.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using RestSharp;
using Stubs.Clouds;

namespace Clients.EvbeNor
{
    /// <summary>
    /// Sends each call with AuthToken to BitCloud.Current and hands the status code to
    /// Responses.Make, except SetBonusLimit, which puts a non-OK code's name in Errors.
    /// SetOrderGroups drops delivery and storned orders unless its flags keep them, and sends the
    /// rest as JSON.
    /// </summary>
    public class OrdersClient
    {
        private readonly EvbeNorSettings _settings;

        public OrdersClient(EvbeNorSettings settings)
        {
            _settings = settings;
        }

        public RestResponse SetOrder(string json)
        {
            var statusCode = BitCloud.Current.SetOrder(_settings.AuthToken, json);
            return Responses.Make(new RestRequest("orders", Method.Post), statusCode, null);
        }

        public RestResponse SetGuest(Guid orderId, string phone)
        {
            var statusCode = BitCloud.Current.SetGuest(_settings.AuthToken, orderId, phone);
            return Responses.Make(new RestRequest("orders/guest", Method.Post), statusCode, null);
        }

        public BonusLimitResult SetBonusLimit(Guid orderId, decimal sum)
        {
            var statusCode = BitCloud.Current.SetBonusLimit(_settings.AuthToken, orderId, sum);
            return new BonusLimitResult
            {
                Errors = statusCode == HttpStatusCode.OK ? null : new List<string> { statusCode.ToString() }
            };
        }

        public RestResponse DeleteOrder(Guid orderId)
        {
            var statusCode = BitCloud.Current.DeleteOrder(_settings.AuthToken, orderId);
            return Responses.Make(new RestRequest("orders", Method.Delete), statusCode, null);
        }

        public RestResponse SetOrderGroups(IEnumerable<IOrder> orders, IOperationService operations, bool includeDelivery, bool includeStorned)
        {
            var group = orders
                .Where(order => includeDelivery || !(order is IDeliveryOrder))
                .Where(order => includeStorned || !order.StornedOrderId.HasValue)
                .Select(order => ToBitOrder(order, operations))
                .ToList();
            var statusCode = BitCloud.Current.SetOrderGroup(_settings.AuthToken, JsonConvert.SerializeObject(group));
            return Responses.Make(new RestRequest("orders/groups", Method.Post), statusCode, null);
        }

        private static Order ToBitOrder(IOrder order, IOperationService operations)
        {
            if (order is IDeliveryOrder deliveryOrder)
            {
                return new DeliveryOrder(deliveryOrder);
            }

            var client = order.CustomerIds?.Any() == true ? operations.TryGetClientById(order.CustomerIds.First()) : null;
            return new Order(order)
            {
                Client = client,
                Phone = client?.Phones?.FirstOrDefault(phone => phone.IsMain)?.Value
            };
        }
    }
}
