/*
 * Handles the plug-in's buttons. The user picks a robot command, the table is taken from a chooser
 * or from the order, and the scenario is sent to NE; a created task is handed to
 * TaskPollingManager. The status screen lists NE's robots and the tasks being polled, and the
 * registration screen connects the terminal to NE. Every NE call blocks the calling thread with
 * GetResult, and failures are logged and shown as a popup or toast instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.RennoZa.Logger;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// The plug-in's screens: robot commands from the plug-ins menu and the order edit screen, the
    /// robots status and the connection to NE. Button callbacks run on the host's thread and wait
    /// for NE.
    /// </summary>
    internal sealed class UiController
    {
        private static readonly PluginLogger _logger = new PluginLogger("UiController");

        private const string CommandsTitle = "Brinetec: Команды";
        private const string RobotsStatusTitle = "Brinetec: Статус роботов";
        private const string RegistrationTitle = "Brinetec: Подключить к NE";

        /// <summary>
        /// The two menus share send_menu and cleanup. Marketing is offered only from the plug-ins
        /// menu, and send_dish only from an order.
        /// </summary>
        private static readonly string[] GlobalCommands = { "marketing", "send_menu", "cleanup" };
        private static readonly string[] OrderCommands = { "send_menu", "cleanup", "send_dish" };

        /// <summary>
        /// SendCommand looks up each chosen type here. A type without a path throws
        /// KeyNotFoundException inside SendCommand's try, which the user sees as the "server
        /// unavailable" toast.
        /// </summary>
        private static readonly Dictionary<string, string> ScenarioPaths = new Dictionary<string, string>
        {
            ["send_menu"] = "v1/scenarios/send-menu",
            ["cleanup"] = "v1/scenarios/clean-tables",
            ["send_dish"] = "v1/scenarios/send-dish",
            ["marketing"] = "v1/scenarios/marketing",
        };

        private readonly BrinetecConfig config;
        private readonly NeApiClient ne;
        private readonly TaskPollingManager polling;

        public UiController(BrinetecConfig config, NeApiClient ne, TaskPollingManager polling)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.ne = ne ?? throw new ArgumentNullException(nameof(ne));
            this.polling = polling ?? throw new ArgumentNullException(nameof(polling));
        }

        public void OpenGlobalCommands((IViewManager vm, IReceiptPrinter printer) ctx)
        {
            var taskType = ChooseCommand(ctx.vm, GlobalCommands);
            // A null task type means the chooser was cancelled.
            if (taskType == null)
                return;

            string tablePoint = null;
            // Marketing is sent with no destination points, so only the other commands ask for a
            // table.
            if (taskType != "marketing")
            {
                var tables = PluginContext.Operations.GetTables();
                // The chooser list is built from the same tables list, so the chosen index points
                // to the same table. A negative index cancels.
                var index = ctx.vm.ShowChooserPopup("Выберите стол", tables.Select(TableTitle).ToList());
                if (index < 0)
                    return;
                // The table point is the table id's text. TableNumber later looks tables up by
                // that text.
                tablePoint = tables[index].Id.ToString();
            }

            SendCommand(taskType, tablePoint);
        }

        public void OpenOrderCommands((IOrder order, IOperationService os, IViewManager vm) ctx)
        {
            var tablePoint = TablePointResolver.TryGetTablePoint(ctx.order);
            // An order without a table point cannot be given a robot command, so the user is told
            // and nothing is sent.
            if (tablePoint == null)
            {
                ctx.vm.ShowOkPopup(CommandsTitle, "У заказа нет стола: команда не отправлена.");
                return;
            }

            var taskType = ChooseCommand(ctx.vm, OrderCommands);
            if (taskType != null)
                SendCommand(taskType, tablePoint);
        }

        public void OpenRobotsStatus((IViewManager vm, IReceiptPrinter printer) ctx)
        {
            var text = new StringBuilder("Роботы:\n");
            try
            {
                // GetResult blocks until NE answers. The HttpClient here has no Timeout set, so
                // its default of 100 seconds is the limit.
                var robots = ne.GetRobotsAsync(CancellationToken.None).GetAwaiter().GetResult();
                foreach (var robot in robots.Data ?? new List<NeRobotInfo>())
                {
                    var name = TaskPollingManager.DisplayRobotName(robot);
                    // A robot that reports an error code is described by NeErrorCatalog. Otherwise
                    // it is shown as "name: status".
                    text.AppendLine(string.IsNullOrWhiteSpace(robot.ErrorCode)
                        ? $"{name}: {robot.Status}"
                        : NeErrorCatalog.FormatError(name, null, robot.ErrorCode));
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to get robots from NE", ex);
                // Even when NE cannot be reached, the tasks part below is still filled from the
                // local polling state.
                text.AppendLine("Сервер роботов недоступен.");
            }

            text.AppendLine("Задачи:");
            foreach (var task in polling.Snapshot())
                text.AppendLine($"{TaskLocalization.Localize(task.TaskType)}, стол {TableNumber(task.TablePoint)}, робот {task.RobotName ?? "—"}");

            ctx.vm.ShowOkPopup(RobotsStatusTitle, text.ToString());
        }

        /// <summary>
        /// Registers the customer when NE asks for it, then does what start-up does after the
        /// token: robots and the tables sync.
        /// </summary>
        public void OpenRegistration((IViewManager vm, IReceiptPrinter printer) ctx)
        {
            try
            {
                // The first call only finds out whether NE asks for registration. A still-valid
                // cached token makes it return at once, and NeedsRegistration then keeps its last
                // value.
                ne.EnsureTokenAsync(CancellationToken.None).GetAwaiter().GetResult();
                if (!ne.NeedsRegistration)
                {
                    ctx.vm.ShowOkPopup(RegistrationTitle, "Терминал уже подключён к NE.");
                    return;
                }

                ne.RegisterAsync(CancellationToken.None).GetAwaiter().GetResult();
                // A token is fetched after registering, because RegisterAsync does not fetch one.
                // The robots call only writes the robot list to the log, and its result is
                // discarded.
                ne.EnsureTokenAsync(CancellationToken.None).GetAwaiter().GetResult();
                ne.GetRobotsAsync(CancellationToken.None).GetAwaiter().GetResult();
                if (IikoOrganizationSnapshotProvider.TryBuildTablesSyncRequest(out var req, out var reason))
                    ne.SyncTablesAsync(req, CancellationToken.None).GetAwaiter().GetResult();
                else
                    _logger.Warn($"BRINETEC tables/sync skipped: {reason}");

                ctx.vm.ShowOkPopup(RegistrationTitle, "Терминал подключён к NE.");
            }
            catch (Exception ex)
            {
                // A failure at any step shows NE's message. Steps that already succeeded, such as
                // the registration, stay in effect.
                _logger.Warn("Failed to connect to NE", ex);
                ctx.vm.ShowOkPopup(RegistrationTitle, "Ошибка NE: " + ex.Message);
            }
        }

        private static string ChooseCommand(IViewManager vm, string[] taskTypes)
        {
            var index = vm.ShowChooserPopup(CommandsTitle, taskTypes.Select(TaskLocalization.Localize).ToList());
            // The index maps back to the untranslated task type, because the chooser shows
            // localized names in the same order.
            return index < 0 ? null : taskTypes[index];
        }

        private void SendCommand(string taskType, string tablePoint)
        {
            // Destination points for table point P: marketing gives an empty list, cleanup gives
            // [P, WashingPoint], and every other command gives [P].
            var req = new NeCreateScenarioRequest
            {
                DestinationPoints = taskType == "marketing" ? new List<string>()
                    : taskType == "cleanup" ? new List<string> { tablePoint, config.WashingPoint }
                    : new List<string> { tablePoint },
                MapName = config.MapName
            };

            try
            {
                var resp = ne.CreateScenarioAsync(ScenarioPaths[taskType], req, CancellationToken.None).GetAwaiter().GetResult();
                // On an envelope error only the first message is shown, and no task is tracked.
                if (resp.Errors?.Count > 0)
                {
                    UiMessages.ToastError(resp.Errors[0].Message);
                    return;
                }

                // The task id is passed on as is, even when the answer has no data and the id is
                // null.
                polling.Track(resp.Data?.TaskId, taskType, tablePoint);
                UiMessages.ToastInfo("Команда отправлена");
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed to send {taskType} scenario to NE", ex);
                UiMessages.ToastError("Не удалось отправить команду (сервер роботов недоступен).");
            }
        }

        /// <summary>
        /// A table with no section shows as ", стол 5".
        /// </summary>
        private static string TableTitle(ITable table) => $"{table.Section?.Name}, стол {table.Number}";

        /// <summary>
        /// GetTables is called once for every task line.
        /// </summary>
        private static string TableNumber(string tablePoint) =>
            PluginContext.Operations.GetTables().FirstOrDefault(t => t.Id.ToString() == tablePoint)?.Number.ToString() ?? "—";
    }
}
