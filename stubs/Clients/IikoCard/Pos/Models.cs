// Stand-in for the iikoCard POS client library's models, configs, enums, interfaces and exceptions (Clients.IikoCard.Pos.*).
using System;
using System.Collections.Generic;
using Clients.IikoCard.Pos.Enum;
using Clients.IikoCard.Pos.Interfaces;
using Clients.IikoCard.Pos.Models;
using RestSharp;

namespace Clients.IikoCard.Pos.Models
{
    /// <summary>
    /// Plain holders with no checks or defaults beyond the language's. Each enum has one member, so
    /// default is that member, and both exceptions carry a fixed message.
    /// </summary>
    public class PaymentLimit
    {
        public decimal MinSum { get; set; }

        public decimal MaxSum { get; set; }
    }

    public class ApplicableMarketingCampaignInfo
    {
        public Guid WalletId { get; set; }

        public string ProgramName { get; set; }

        public PaymentLimit PaymentLimit { get; set; }
    }

    public class PaymentsInfo
    {
        public List<ApplicableMarketingCampaignInfo> Infos { get; set; }
    }

    public class Wallet
    {
        public string Name { get; set; }

        public decimal Balance { get; set; }
    }

    public class GuestInfo
    {
        public string Phone { get; set; }

        public List<Wallet> Wallets { get; set; }
    }
}

namespace Clients.IikoCard.Pos.Models.Configs
{
    public class IikoCardPosConfig : IIikoCardPosConfig
    {
        public string Server { get; set; }

        public int? Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }
    }
}

namespace Clients.IikoCard.Pos.Enum
{
    public enum DiscountsMode
    {
        WmCampaigns
    }

    public enum SearchScopeMode
    {
        Code
    }
}

namespace Clients.IikoCard.Pos.Interfaces
{
    public interface IIikoCardPosConfig
    {
        string Server { get; }

        int? Port { get; }

        string Login { get; }

        string Password { get; }
    }

    public interface IGuestClient
    {
        RestResponse<GuestInfo> GetWallets(string phone, SearchScopeMode scope = default);
    }
}

namespace Clients.IikoCard.Pos.Exceptions
{
    public class WalletIdNotFoundException : Exception
    {
        public WalletIdNotFoundException()
            : base("No loyalty program has this wallet id.")
        {
        }
    }

    public class PaymentLimitNotFoundException : Exception
    {
        public PaymentLimitNotFoundException()
            : base("The payment limit was not found.")
        {
        }
    }
}
