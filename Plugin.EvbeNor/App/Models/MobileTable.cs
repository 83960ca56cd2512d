/*
 * Copies a host table's id and number into a plain settable object.
 */
#region using

using System;
using Resto.Front.Api.Data.Organization.Sections;

#endregion

namespace Plugin.EvbeNor.App.Models
{
    public class MobileTable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }

        public MobileTable(ITable table)
        {
            Id = table.Id;
            Number = table.Number;
        }
    }
}
