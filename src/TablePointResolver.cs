using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.RennoZa
{
    internal static class TablePointResolver
    {
        /// <summary>
        /// Only the first table of the order is used; an order with no tables gives null, so no
        /// robot scenario starts for it.
        /// </summary>
        public static string TryGetTablePoint(IOrder order)
        {
            var tableGuid = order.Tables.FirstOrDefault()?.Id;
            return tableGuid?.ToString();
        }
    }
}
