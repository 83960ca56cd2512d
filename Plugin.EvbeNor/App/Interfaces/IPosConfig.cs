/*
 * Read-only POS settings: a nullable enabled flag and a wallet id.
 */
using System;

namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IPosConfig
    {
        bool? IsEnabled { get; }

        Guid WalletId { get; }
    }
}
