/*
 * Returns a guest's bonus balance for an order. The order's payment info for the configured wallet
 * id names a program, and the guest's wallet, found by main phone, with that name (compared
 * case-insensitively) supplies the balance. No match, or any failure along the chain, yields zero.
 */
using Plugin.EvbeNor.App.Extensions.Order;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Linq;

namespace Plugin.EvbeNor.App.Extensions
{
	public static class ClientExtensions
	{
		public static decimal GetBalance(this IClient client, IOrder order)
		{
			try
			{
				string phoneMain = client.Phones.FirstOrDefault(item => item.IsMain).Value;
				Guid mainWalletId = PluginContext.PosConfig?.WalletId ?? Guid.Empty;

				string programName = PluginContext.PaymentClient.GetPayments(order.Id)
					.Data.Infos?.FirstOrDefault(info => info.WalletId == mainWalletId)?.ProgramName;

				return PluginContext.GuestClient.GetWallets(phoneMain)
					.Data.Wallets?.FirstOrDefault(item =>
						item.Name.Equals(programName, StringComparison.OrdinalIgnoreCase))
					.Balance ?? 0.0M;
			}
			catch (Exception ex)
			{
				Log.Information(ex.Message);
				return decimal.Zero;
			}
		}
	}
}
