/*
 * Adds the logger's name to every message and passes it to the host log at the matching level.
 * Order messages also carry the calling method and the order. An exception is added after a colon,
 * in its ToString form, so the stack trace is kept.
 */
using System;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.RennoZa.Logger
{
    /// <summary>
    /// Writes to the host's log; each line carries the logger's name, and the order lines the
    /// order number or id and the calling method.
    /// </summary>
    internal sealed class PluginLogger
    {
        private readonly string name;

        public PluginLogger(string name)
        {
            this.name = name;
        }

        public void Info(string message) => PluginContext.Log.Info(Format(message, null));

        public void Warn(string message, Exception ex = null) => PluginContext.Log.Warn(Format(message, ex));

        public void Error(string message, Exception ex) => PluginContext.Log.Error(Format(message, ex));

        public void WarnOrder(string message, IOrder order, Exception ex, string method) =>
            Warn(OrderMessage(message, OrderText(order), method), ex);

        public void WarnOrder(string message, Guid orderId, Exception ex, string method) =>
            Warn(OrderMessage(message, orderId.ToString(), method), ex);

        public void ErrorOrder(string message, IOrder order, Exception ex, string method) =>
            Error(OrderMessage(message, OrderText(order), method), ex);

        /// <summary>
        /// The null-conditional operators let a null order log as "# ()" instead of throwing.
        /// </summary>
        private static string OrderText(IOrder order) => $"#{order?.Number} ({order?.Id})";

        /// <summary>
        /// For example, WarnOrder("no table", order, null, "Pay") on order number 12 logs "[name]
        /// Pay: no table [order #12 (id)]".
        /// </summary>
        private static string OrderMessage(string message, string order, string method) => $"{method}: {message} [order {order}]";

        private string Format(string message, Exception ex) => $"[{name}] {message}" + (ex == null ? "" : $": {ex}");
    }
}
