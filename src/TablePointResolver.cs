using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.RennoZa
{
    internal static class TablePointResolver
    {
        /// <summary>
        /// Only the first table of the order is used; an order with no tables gives an empty
        /// string, never null.
        /// </summary>
        public static string TryGetTablePoint(Resto.Front.Api.Data.Orders.IOrder order)
        {
            var tableGuid = order.Tables.FirstOrDefault()?.Id;
            return tableGuid?.ToString() ?? String.Empty;
        }
    }
}
