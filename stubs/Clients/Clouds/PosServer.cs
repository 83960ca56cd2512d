// Stand-in for the iikoCard POS server: checks its login and password, gives guests' wallets by phone and each loyalty program's payment limit for an order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;

namespace Stubs.Clouds
{
    public class PosServer
    {
        public class Program
        {
            [JsonProperty("wallet_id")]
            public Guid WalletId { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("share")]
            public decimal Share { get; set; }
        }

        public class Wallet
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("balance")]
            public decimal Balance { get; set; }
        }

        public class Guest
        {
            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("wallets")]
            public List<Wallet> Wallets { get; set; }
        }

        public static PosServer Current { get; set; }

        public PosServer(JObject section)
        {
            Address = section.Value<string>("address");
            Port = section.Value<int>("port");
            Login = section.Value<string>("login");
            Password = section.Value<string>("password");
            Programs = section["programs"].ToObject<List<Program>>();
            Guests = section["guests"].ToObject<List<Guest>>();
        }

        public string Address { get; set; }

        public int Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public List<Program> Programs { get; }

        public List<Guest> Guests { get; }

        public string Authenticate(string server, int? port, string login, string password)
        {
            if (server != Address || port != Port || login != Login || password != Password)
            {
                return null;
            }

            var token = Guid.NewGuid().ToString("N");
            lock (_tokens)
            {
                _tokens.Add(token);
            }

            return token;
        }

        public Guest FindGuest(string token, string phone)
        {
            CheckToken(token);
            var digits = Clouds.Digits(phone);
            return Guests.FirstOrDefault(item => digits.Length > 0 && Clouds.Digits(item.Phone) == digits);
        }

        public decimal OrderSum(string token, Guid orderId)
        {
            CheckToken(token);
            var order = Resto.Front.Api.PluginContext.Operations.GetOrderById(orderId);
            return order.Items
                .OfType<IOrderProductItem>()
                .Where(item => !item.Deleted)
                .Sum(item => item.Price * item.Amount);
        }

        private void CheckToken(string token)
        {
            lock (_tokens)
            {
                if (token == null || !_tokens.Contains(token))
                {
                    throw new AuthenticationException("Unknown POS token.");
                }
            }
        }

        private readonly HashSet<string> _tokens = new HashSet<string>();
    }
}
