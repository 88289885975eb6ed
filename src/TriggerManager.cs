/*
 * Starts robot scenarios from POS order events and confirms them when the order closes. Before a
 * cheque is printed, it gets an SBP payment link from another plugin's external operation and
 * builds a text bill. It then posts a QR scenario for the order's table point in the background,
 * keeps the returned task id per order and hands that id to the polling manager. When a change
 * event shows the order closed, the stored id is removed and confirmed through QrPayAsync, and if
 * auto cleanup is configured a clean-tables scenario is started for the table. The concurrent
 * dictionaries are shared between POS event threads and the background tasks, so a close event
 * only confirms a QR task if OnBeforeDoCheque stored one earlier.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.RennoZa.Logger;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// Ресторанные триггеры:
    /// 1) перед печатью чека → /v1/scenarios/qr-scenario + polling, после закрытия заказа → qr-pay
    /// 2) закрытие заказа → /v1/scenarios/clean-tables (опционально)
    /// </summary>
    internal sealed class TriggerManager
    {
        /// <summary>
        /// One static logger is shared by every instance; each handler's catch block writes its
        /// failures here, so none of them reach the host.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("TriggerManager");

        private static readonly Regex UrlRegex = new Regex(@"https?://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly BrinetecConfig config;
        private readonly NeApiClient ne;
        private readonly TaskPollingManager polling;

        // Контекст, переданный в OnNavigatingToPaymentScreen.ChequeAdditionalInfo
        private readonly ConcurrentDictionary<Guid, string> chequeAdditionalInfoByOrderId = new ConcurrentDictionary<Guid, string>();

        // NE QR-chek task_id на заказ (чтобы вызвать qr-pay после фактической оплаты, ждём пока заказ закроется)
        private readonly ConcurrentDictionary<Guid, string> qrTasksByOrderId = new ConcurrentDictionary<Guid, string>();

        // Столы, запрос авто-уборки которых ещё не вернулся из NE
        private readonly ConcurrentDictionary<string, byte> cleanupStartingTables = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // Уже учтённые приготовленные блюда
        private List<Guid> cookedItems = new List<Guid>();
        /// <summary>
        /// Null dependencies are rejected here, so the event handlers and background tasks use
        /// these fields without checking them.
        /// </summary>
        public TriggerManager(BrinetecConfig config, NeApiClient ne, TaskPollingManager polling)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.ne = ne ?? throw new ArgumentNullException(nameof(ne));
            this.polling = polling ?? throw new ArgumentNullException(nameof(polling));
        }

        /// <summary>
        /// Keeps the cheque additional info per order id, and a later call for the same order
        /// overwrites it.
        /// </summary>
        public void OnNavigatingToPaymentScreen(
            (IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context) ctx)
        {
            try
            {
                if (ctx.order == null) return;

                // A null context or value ends up null or empty, and the whitespace check below
                // skips it, so a blank value never replaces one already stored.
                var additionalInfo = Convert.ToString(ctx.context?.ChequeAdditionalInfo);
                if (!string.IsNullOrWhiteSpace(additionalInfo))
                    chequeAdditionalInfoByOrderId[ctx.order.Id] = additionalInfo;
            }
            catch (Exception ex)
            {
                _logger.WarnOrder("Failed to capture cheque additional info for QR scenario", ctx.order, ex, nameof(OnNavigatingToPaymentScreen));
            }
        }

        public void OnBeforeDoCheque(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                // A closed order gets no QR scenario, because it has already been paid.
                if (order.Status == OrderStatus.Closed) return;

                // Линку QR нужен tablePoint idShow
                var tablePoint = TablePointResolver.TryGetTablePoint(order);
                // Without a resolvable table point there is nowhere to send the scenario, so the
                // method returns without showing a message.
                if (tablePoint == null)
                    return;

                // qr_url запрашиваем у внешнего плагина СБП
                string? qrUrl = null;
                try
                {
                    // A failure here is logged and qrUrl stays null, which leads to the
                    // user-facing error just below.
                    qrUrl = PluginContext.Operations.CallExternalOperation<Guid, string>(
                        Properties.Settings.Default.sbp_module_id,
                        "SbpPluginOperations",
                        "GetSbpPaymentUrl",
                        order.Id
                    );
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder("Failed to get SBP payment URL via external operation", order, ex, nameof(OnBeforeDoCheque));
                }

                if (string.IsNullOrWhiteSpace(qrUrl))
                {
                    // The message appears in the POS, and no scenario is sent for this cheque.
                    PluginContext.Operations.AddErrorMessage("BRINETEC: не удалось определить qr_url для СБП (нет ссылки в ChequeAdditionalInfo).", "BRINETEC");
                    return;
                }

                // The bill is built here, on the calling thread, so the background task only
                // carries finished strings and does not read the order object.
                var bill = BuildBillString(order);

                // Fire-and-forget, so cheque printing does not wait for the HTTP call. Every
                // exception inside is caught below, so the discarded task never fails unobserved.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var req = new NeCreateScenarioRequest
                        {
                            DestinationPoints = new List<string> { tablePoint! },
                            QrUrl = qrUrl,
                            Bill = bill,
                            MapName = config.MapName
                        };

                        // CancellationToken.None means nothing cancels this request once it has
                        // started.
                        var resp = await ne.CreateScenarioAsync("v1/scenarios/qr-scenario", req, CancellationToken.None).ConfigureAwait(false);
                        // If the server reports errors, only the first message is shown, and no
                        // task id is stored or polled.
                        if (resp?.Errors?.Count > 0)
                        {
                            UiMessages.ToastError(resp.Errors[0].Message);
                            return;
                        }
                        var taskId = resp?.Data?.TaskId;

                        // If there is no task id, nothing is tracked, so a later close of this
                        // order sends no qr-pay.
                        if (string.IsNullOrWhiteSpace(taskId))
                            return;

                        // order Id -> task Id, чтобы вызвать qr-pay после закрытия заказа
                        qrTasksByOrderId[order.Id] = taskId!;

                        // Запускаем полинг статуса задачи NE
                        polling.Track(taskId!, "qr_payment", tablePoint);
                        UiMessages.ToastInfo("Команда отправлена");
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnOrder("Failed to send QR scenario to NE", order, ex, nameof(OnBeforeDoCheque));
                        UiMessages.ToastError("Не удалось отправить робота с QR-чеком.");
                    }
                });
            }
            catch (Exception ex)
            {
                // Covers failures before the background task starts, such as the order lookup or
                // building the bill.
                _logger.WarnOrder("Failed to prepare QR scenario", orderId, ex, nameof(OnBeforeDoCheque));
            }
        }

        /// <summary>
        /// Handles every order change event. Each block below acts only when the order's status is
        /// Closed.
        /// </summary>
        public void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order == null)
                    return;

                // Заказ закрыт, если задача NE QR — подтверждаем её
                if (order.Status == OrderStatus.Closed && qrTasksByOrderId.TryRemove(order.Id, out var qrTaskId))
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The id has already been removed from the map, so a failure here is
                            // only logged and the confirmation is not retried.
                            await ne.QrPayAsync(qrTaskId, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logger.WarnOrder("Failed to confirm QR payment in NE", order, ex, nameof(OnOrderChanged));
                        }
                    });
                }

                // Авто уборка
                if ((config.CleanupAuto?.Enabled ?? false) && config.CleanupAuto.AfterOrderClosed && order.Status == OrderStatus.Closed)
                {
                    var tablePoint = TablePointResolver.TryGetTablePoint(order);
                    // Skips starting a second cleanup while a tracked cleanup task for this table
                    // is still active, or while its cleanup request is still on its way to NE.
                    if (tablePoint != null && !polling.HasActiveTaskForTable("cleanup", tablePoint!) && cleanupStartingTables.TryAdd(tablePoint!, 0))
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                var req = new NeCreateScenarioRequest
                                {
                                    DestinationPoints = new List<string> { tablePoint!, config.WashingPoint! }, // sequenceMode omitted -> server default == ByQueue
                                    MapName = config.MapName,
                                    is_auto = true
                                };

                                // Unlike the QR flow, errors in the response are not shown. A
                                // response without a task id just ends quietly with no polling.
                                var resp = await ne.CreateScenarioAsync("v1/scenarios/clean-tables", req, CancellationToken.None).ConfigureAwait(false);
                                var taskId = resp?.Data?.TaskId;
                                if (!string.IsNullOrWhiteSpace(taskId))
                                    polling.Track(taskId!, "cleanup", tablePoint);
                            }
                            catch (Exception ex)
                            {
                                _logger.WarnOrder("Failed to start auto cleanup in NE", order, ex, nameof(OnOrderChanged));
                                UiMessages.ToastError("Не удалось запустить авто-уборку (сервер роботов недоступен).");
                            }
                            finally
                            {
                                // The reservation is released on success and on failure. After a
                                // success, the active-task check above blocks a duplicate instead.
                                // After a failure, a later close event can try again.
                                cleanupStartingTables.TryRemove(tablePoint!, out _);
                            }
                        });
                    }
                }

                // Picks items not yet in cookedItems whose cooking finished less than a minute ago
                // by the local clock. For example, an item finished 40 seconds ago is included,
                // and one finished 90 seconds ago is not.
                var addedItems = order.Items
                                      .Where(x => !cookedItems.Contains(x.Id))
                                      .Where(x => (x as IOrderCookingItem).CookingFinishTime != null 
                                                  && (DateTime.Now - (x as IOrderCookingItem).CookingFinishTime) < TimeSpan.FromMinutes(1)).ToList();
            }
            catch (Exception ex)
            {
                _logger.WarnOrder("Failed to handle order changed event", args.Entity, ex, nameof(OnOrderChanged));
            }
        }

        /// <summary>
        /// The result is a "Счёт #" header with the order number, a blank line, then the item lines
        /// and the total from GetItemsTxt.
        /// </summary>
        private static string BuildBillString(IOrder order)
        {
            return $"Счёт #{order.Number}\r\n\r\n" + GetItemsTxt(order);
        }

        private static string GetItemsTxt(IOrder order)
        {
            // Declared outside the try, so the catch can return whatever lines were built before
            // the failure.
            string itemsTxt = "";
            IReadOnlyList<IOrderRootItem> items = order.Items;
            try
            {
                // Modifiers are not listed as standalone products, and deleted lines are left out.
                // Priced modifiers are printed under their parent item instead.
                var orderProducts = items.Where(a => a is IOrderProductItem)
                                         .Select(a => a as IOrderProductItem)
                                         .Where(orderItemProduct => orderItemProduct.Product.Type != ProductType.Modifier)
                                         .Where(orderItemProduct => !orderItemProduct.Deleted);

                foreach (IOrderProductItem orderItemProduct in orderProducts)
                {
                    // Each product takes two lines, the name then "price * amount = sum". For
                    // example, a dish at 250 with amount 2 and ResultSum 500 prints "250 * 2 =
                    // 500".
                    itemsTxt += orderItemProduct.Product.Name + "\r\n" + orderItemProduct.Price + " * " + orderItemProduct.Amount + " = " + orderItemProduct.ResultSum + "\r\n";
                    // Only non-deleted modifiers with a price above zero are printed, so free
                    // modifiers do not appear on the bill.
                    var itemModifiers = orderItemProduct.AssignedModifiers.Where(a => a.Price > 0 && !a.Deleted);

                    foreach (IOrderModifierItem modifier in itemModifiers)
                        itemsTxt += modifier.Product.Name + "\r\n" + modifier.Price + " * " + modifier.Amount + " = " + modifier.ResultSum + "\r\n";
                }

                // Compound items are listed after all plain products, whatever their order in the
                // order.
                var orderCompoundItemProducts = items.Where(a => a is IOrderCompoundItem)
                                                     .Select(a => a as IOrderCompoundItem)
                                                     .Where(compoundItem => !compoundItem.Deleted);

                foreach (IOrderCompoundItem compoundItem in orderCompoundItemProducts)
                {
                    if (compoundItem.PrimaryComponent != null)
                    {
                        // The component line uses the component's own price and sum but the
                        // compound item's Amount.
                        itemsTxt += compoundItem.PrimaryComponent.Product.Name + "\r\n" + compoundItem.PrimaryComponent.Price + " * " + compoundItem.Amount + " = " +
                                    compoundItem.PrimaryComponent.ResultSum + "\r\n";
                        var itemModifiers = compoundItem.PrimaryComponent.Modifiers.Where(a => a.Price > 0 && !a.Deleted);

                        foreach (IOrderModifierItem modifier in itemModifiers)
                            itemsTxt += modifier.Product.Name + "\r\n" + modifier.Price + " * " + modifier.Amount + " = " + modifier.ResultSum + "\r\n";
                    }

                    if (compoundItem.SecondaryComponent != null)
                    {
                        itemsTxt += compoundItem.SecondaryComponent.Product.Name + "\r\n" + compoundItem.SecondaryComponent.Price + " * " + compoundItem.Amount + " = " +
                                    compoundItem.SecondaryComponent.ResultSum + "\r\n";
                        var itemModifiers = compoundItem.SecondaryComponent.Modifiers.Where(a => a.Price > 0 && !a.Deleted);

                        foreach (IOrderModifierItem modifier in itemModifiers)
                            itemsTxt += modifier.Product.Name + "\r\n" + modifier.Price + " * " + modifier.Amount + " = " + modifier.ResultSum + "\r\n";
                    }

                    // Common modifiers of the compound item follow its primary and secondary
                    // components and use the same priced, non-deleted filter.
                    var commonModifiers = compoundItem.CommonModifiers.Where(a => a.Price > 0 && !a.Deleted);

                    foreach (IOrderModifierItem modifier in commonModifiers)
                        itemsTxt += modifier.Product.Name + "\r\n" + modifier.Price + " * " + modifier.Amount + " = " + modifier.ResultSum + "\r\n";
                }

                itemsTxt += "\r\n";

                // The total is taken from the order's ResultSum rather than added up from the
                // printed lines.
                itemsTxt += $"Общая сумма к оплате: {order.ResultSum}";
                return itemsTxt;
            }
            catch (Exception ex)
            {
                // On failure the partial text is returned without the total, so the QR scenario
                // can still be sent with an incomplete bill.
                _logger.ErrorOrder("Failed to build bill string", order, ex, nameof(GetItemsTxt));
                return itemsTxt;
            }
        }
    }
}
