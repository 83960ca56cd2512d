// Stand-in for the iikoCard POS client library's clients: auth, guests' wallets and payment limits from the in-process POS server.
using System;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Exceptions;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models;
using EntityNotFoundException = Resto.Front.Api.Exceptions.EntityNotFoundException;
using RestSharp;
using Stubs.Clouds;

namespace Clients.IikoCard.Pos
{
    /// <summary>
    /// GuestClient and PaymentClient log in on every call through PosAuthClient.Authenticate, which
    /// throws AuthenticationException when the server returns no token, then read
    /// PosServer.Current. An unknown phone or order gives NotFound with no wallets or limits. Each
    /// program's limit runs from 0 to its share of the order sum, rounded to 2 places.
    /// GetPaymentLimit checks that the wallet exists before it looks up the limit.
    /// </summary>
    public class PosAuthClient
    {
        private readonly IIikoCardPosConfig _config;

        public PosAuthClient(IIikoCardPosConfig config)
        {
            _config = config;
        }

        public string GetToken()
        {
            return PosServer.Current.Authenticate(_config.Server, _config.Port, _config.Login, _config.Password);
        }

        internal static string Authenticate(IIikoCardPosConfig config)
        {
            return new PosAuthClient(config).GetToken()
                ?? throw new AuthenticationException(string.Format("The POS server {0}:{1} refused the login '{2}'.", config.Server, config.Port, config.Login));
        }
    }

    public class GuestClient : IGuestClient
    {
        private readonly IIikoCardPosConfig _config;

        public GuestClient(IIikoCardPosConfig config)
        {
            _config = config;
        }

        public RestResponse<GuestInfo> GetWallets(string phone, SearchScopeMode scope = default)
        {
            var token = PosAuthClient.Authenticate(_config);
            var guest = PosServer.Current.FindGuest(token, phone);
            var data = new GuestInfo
            {
                Phone = phone,
                Wallets = guest?.Wallets.Select(item => new Wallet { Name = item.Name, Balance = item.Balance }).ToList()
                    ?? new System.Collections.Generic.List<Wallet>()
            };
            return Responses.Make(new RestRequest("customers/wallets", Method.Get), guest == null ? HttpStatusCode.NotFound : HttpStatusCode.OK, data);
        }
    }

    public class PaymentClient
    {
        private readonly IIikoCardPosConfig _config;

        public PaymentClient(IIikoCardPosConfig config)
        {
            _config = config;
        }

        public RestResponse<PaymentsInfo> GetPayments(Guid orderId, DiscountsMode mode = default)
        {
            var token = PosAuthClient.Authenticate(_config);
            var request = new RestRequest("orders/payments", Method.Get);
            decimal sum;
            try
            {
                sum = PosServer.Current.OrderSum(token, orderId);
            }
            catch (EntityNotFoundException)
            {
                return Responses.Make(request, HttpStatusCode.NotFound, new PaymentsInfo());
            }

            var data = new PaymentsInfo
            {
                Infos = PosServer.Current.Programs
                    .Select(program => new ApplicableMarketingCampaignInfo
                    {
                        WalletId = program.WalletId,
                        ProgramName = program.Name,
                        PaymentLimit = new PaymentLimit { MinSum = 0, MaxSum = Math.Round(program.Share * sum, 2) }
                    })
                    .ToList()
            };
            return Responses.Make(request, HttpStatusCode.OK, data);
        }

        public PaymentLimit GetPaymentLimit(Guid orderId, Guid walletId)
        {
            var infos = GetPayments(orderId).Data.Infos;
            if (!PosServer.Current.Programs.Any(program => program.WalletId == walletId))
            {
                throw new WalletIdNotFoundException();
            }

            var info = infos?.FirstOrDefault(item => item.WalletId == walletId) ?? throw new PaymentLimitNotFoundException();
            return info.PaymentLimit;
        }
    }
}
