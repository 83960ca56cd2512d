// Stand-in for the BiT (BeInTouch) loyalty cloud: restaurants by token, what it received, and its operator's side (check-in, bonuses spend, POS properties).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Awesome.ActionCable.Models;
using Clients.EvbeNor;
using Clients.EvbeNor.Helpers;
using Clients.EvbeNor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Clouds
{
    public class BitCloud
    {
        public class Restaurant
        {
            [JsonProperty("token")]
            public string Token { get; set; }

            [JsonProperty("restaurant_code")]
            public string RestaurantCode { get; set; }

            [JsonProperty("join_us_url")]
            public string JoinUsUrl { get; set; }

            [JsonProperty("key")]
            public string Key { get; set; }

            [JsonProperty("pos_address")]
            public string PosAddress { get; set; }

            [JsonProperty("pos_port")]
            public int? PosPort { get; set; }

            [JsonProperty("pos_login")]
            public string PosLogin { get; set; }

            [JsonProperty("pos_password")]
            public string PosPassword { get; set; }

            [JsonProperty("pos_enabled")]
            public bool PosEnabled { get; set; }

            [JsonProperty("wallet_id")]
            public Guid? WalletId { get; set; }

            [JsonIgnore]
            public string[] Ips { get; set; }

            [JsonIgnore]
            public int? Port { get; set; }

            public string Encrypt(string text)
            {
                var parts = Key.Split(':');
                return Cryptography.Encrypt(text, parts[0], parts[1]);
            }
        }

        public class ReceivedItem
        {
            public string Kind { get; set; }

            public bool Refused { get; set; }

            public Guid? OrderId { get; set; }

            public Guid? TransactionId { get; set; }

            public string Text { get; set; }

            public override string ToString()
            {
                return string.Join(" ", new[]
                {
                    Refused ? "refused" : null,
                    Kind,
                    OrderId?.ToString(),
                    TransactionId?.ToString(),
                    Text
                }.Where(part => !string.IsNullOrEmpty(part)));
            }
        }

        public static BitCloud Current { get; set; }

        public BitCloud(JObject section)
        {
            Restaurants = section["restaurants"].ToObject<List<Restaurant>>();
        }

        public List<Restaurant> Restaurants { get; }

        /// <summary>When set, the cloud can't be reached: requests get no answer (status 0) and nothing is recorded.</summary>
        public bool Offline { get; set; }

        public Restaurant TheRestaurant => Restaurants.First();

        public IReadOnlyList<ReceivedItem> Received
        {
            get
            {
                lock (_lock)
                {
                    return _received.ToList();
                }
            }
        }

        public Restaurant FindRestaurant(string token)
        {
            return Restaurants.FirstOrDefault(item => !string.IsNullOrEmpty(token) && item.Token == token);
        }

        public HttpStatusCode Connect(string token, string[] ips, int port, Version version, bool isMainTerminal, out ConnectResponse response)
        {
            var restaurant = FindRestaurant(token);
            Record("connect", restaurant == null, null, null,
                string.Format("ips={0} port={1} version={2} main={3}", string.Join(",", ips ?? new string[0]), port, version, isMainTerminal));

            if (restaurant == null)
            {
                response = new ConnectResponse { IsSuccess = false };
                return HttpStatusCode.Unauthorized;
            }

            lock (_lock)
            {
                restaurant.Ips = ips;
                restaurant.Port = port;
            }

            response = new ConnectResponse
            {
                IsSuccess = true,
                RestaurantCode = restaurant.RestaurantCode,
                JoinUsUrl = restaurant.JoinUsUrl,
                Key = restaurant.Key,
                PosEnabled = restaurant.PosEnabled,
                PosAddress = restaurant.PosAddress,
                PosPort = restaurant.PosPort,
                CredentialsString = restaurant.Encrypt(CredentialsJson(restaurant.PosLogin, restaurant.PosPassword)),
                WalletId = restaurant.WalletId
            };
            return HttpStatusCode.OK;
        }

        public HttpStatusCode SetOrder(string token, string json)
        {
            string id;
            try
            {
                id = JObject.Parse(json).Value<string>("id");
            }
            catch (JsonException)
            {
                Record("order", FindRestaurant(token) == null, null, null, json);
                return HttpStatusCode.BadRequest;
            }

            return Accept(token, "order", Guid.TryParse(id, out var orderId) ? orderId : (Guid?)null, json);
        }

        public HttpStatusCode SetOrderGroup(string token, string json)
        {
            return Accept(token, "order_group", null, json);
        }

        public HttpStatusCode SetGuest(string token, Guid orderId, string phone)
        {
            return Accept(token, "guest", orderId, phone);
        }

        public HttpStatusCode SetBonusLimit(string token, Guid orderId, decimal sum)
        {
            return Accept(token, "bonus_limit", orderId, sum.ToString(CultureInfo.InvariantCulture));
        }

        public HttpStatusCode DeleteOrder(string token, Guid orderId)
        {
            return Accept(token, "delete", orderId, null);
        }

        public bool Subscribe(string token, ActionClient client)
        {
            var refused = FindRestaurant(token) == null;
            Record("cable_connect", refused, null, null, null);
            if (refused)
            {
                return false;
            }

            lock (_lock)
            {
                _cableClients.RemoveAll(item => item.Value == client);
                _cableClients.Add(new KeyValuePair<string, ActionClient>(token, client));
            }

            return true;
        }

        public void Unsubscribe(ActionClient client)
        {
            lock (_lock)
            {
                _cableClients.RemoveAll(item => item.Value == client);
            }
        }

        public void Reply(string token, ActionCableMessage message)
        {
            var data = message.Data ?? new JObject();
            var transactionId = data.Value<string>("transaction_id");
            data.Remove("transaction_id");
            Record(
                message.Action,
                FindRestaurant(token) == null,
                null,
                transactionId == null ? (Guid?)null : Guid.Parse(transactionId),
                data.ToString(Formatting.None));
        }

        public Guid CheckIn(Guid orderId, string phone)
        {
            var transactionId = Guid.NewGuid();
            Send(new ActionCableMessage
            {
                Action = "check_in",
                Data = new JObject
                {
                    ["transaction_id"] = transactionId.ToString(),
                    ["order_id"] = orderId.ToString(),
                    ["guest_phone"] = phone
                }
            });
            return transactionId;
        }

        public Guid BonusesSpend(Guid orderId)
        {
            var transactionId = Guid.NewGuid();
            Send(new ActionCableMessage
            {
                Action = "bonuses_spend",
                Data = new JObject
                {
                    ["transaction_id"] = transactionId.ToString(),
                    ["order_id"] = orderId.ToString()
                }
            });
            return transactionId;
        }

        public void UpdatePosProperties(string address, int port, string login, string password, bool enabled)
        {
            var restaurant = TheRestaurant;
            lock (_lock)
            {
                restaurant.PosAddress = address;
                restaurant.PosPort = port;
                restaurant.PosLogin = login;
                restaurant.PosPassword = password;
                restaurant.PosEnabled = enabled;
            }

            var data = new DataObject
            {
                PosCredentials = restaurant.Encrypt(CredentialsJson(login, password)),
                PosAddress = address,
                PosPort = port,
                PosEnabled = enabled,
                PosLogin = login,
                PosPassword = password
            };
            Send(new ActionCableMessage { Action = "update_pos_properties", Data = JObject.FromObject(data) });
        }

        public string Encrypt(string text)
        {
            return TheRestaurant.Encrypt(text);
        }

        private static string CredentialsJson(string login, string password)
        {
            return JsonConvert.SerializeObject(new Credentials { Login = login, Password = password });
        }

        private void Send(ActionCableMessage message)
        {
            List<ActionClient> clients;
            lock (_lock)
            {
                clients = _cableClients
                    .Where(item => item.Key == TheRestaurant.Token)
                    .Select(item => item.Value)
                    .ToList();
            }

            foreach (var client in clients)
            {
                client.Receive(message);
            }
        }

        private HttpStatusCode Accept(string token, string kind, Guid? orderId, string text)
        {
            if (Offline)
            {
                return 0;
            }

            var refused = FindRestaurant(token) == null;
            Record(kind, refused, orderId, null, text);
            return refused ? HttpStatusCode.Unauthorized : HttpStatusCode.OK;
        }

        private void Record(string kind, bool refused, Guid? orderId, Guid? transactionId, string text)
        {
            lock (_lock)
            {
                _received.Add(new ReceivedItem
                {
                    Kind = kind,
                    Refused = refused,
                    OrderId = orderId,
                    TransactionId = transactionId,
                    Text = text
                });
            }
        }

        private readonly object _lock = new object();
        private readonly List<ReceivedItem> _received = new List<ReceivedItem>();
        private readonly List<KeyValuePair<string, ActionClient>> _cableClients = new List<KeyValuePair<string, ActionClient>>();
    }
}
