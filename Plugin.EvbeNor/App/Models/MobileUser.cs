/*
 * Copies a host user's id, name, card and open-session flag into a plain settable object; the
 * constructor argument must not be null.
 */
#region using

using System;
using Resto.Front.Api.Data.Security;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobileUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsSessionOpen { get; set; }
        public string Card { get; set; }

        public MobileUser(IUser waiter)
        {
            Name = waiter.Name;
            IsSessionOpen = waiter.IsSessionOpen;
            Card = waiter.Card;
            Id = waiter.Id;
        }
    }
}
