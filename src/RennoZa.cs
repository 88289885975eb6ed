/*
 * Front plugin entry point that wires the NE robot integration into the host. The constructor
 * loads the config, then creates the API client, task poller, trigger handler, UI controller and
 * tables sync in dependency order. It registers menu buttons and notification subscriptions and
 * finally starts the two timers. NE login and an initial tables sync run in a background task, so
 * construction does not wait on the network. Dispose stops the timers and releases every
 * registration in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.RennoZa.Logger;
using Resto.Front.Api.RennoZa.Properties;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;


namespace Resto.Front.Api.RennoZa
{
    [PluginLicenseModuleId(21119318)]
    public sealed class RennoZa : IFrontPlugin
    {
        private static readonly PluginLogger _logger = new PluginLogger("RennoZa");

        private readonly BrinetecConfig config;
        private readonly NeApiClient ne;
        private readonly TaskPollingManager polling;
        private readonly TriggerManager triggers;
        private readonly UiController ui;
        private readonly TablesSyncManager tablesSync;
        /// <summary>
        /// Holds only the handles registered before any failure in the constructor; Dispose
        /// releases whatever is present.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        private const string CommandsMenuTitle = "Brinetec: Команды";
        private const string RobotsStatusMenuTitle = "Brinetec: Статус роботов";

        

        public RennoZa()
        {
            // All setup sits in one try. Any exception, such as a config validation failure, is
            // logged and the remaining steps are skipped, which leaves the later fields null.
            try
            {

                // Settings are logged before loading, so the values are recorded even when
                // validation then fails.
                LogSettings();
                config = BrinetecConfigLoader.Load();
                ne = new NeApiClient(config);
                polling = new TaskPollingManager(config, ne);
                triggers = new TriggerManager(config, ne, polling);
                ui = new UiController(config, ne, polling);
                tablesSync = new TablesSyncManager(config, ne);

                // Asynchronously initialize NeApiClient to avoid blocking Front.NET
                Task.Run(async () =>
                {
                    try
                    {
                        // These calls use CancellationToken.None, so Dispose cannot cancel them.
                        // Failures are only logged, and the timers started below run regardless.
                        await ne.EnsureTokenAsync(CancellationToken.None)
                            .ConfigureAwait(false);

                        // Robots are fetched and the hall layout is pushed only after a token is
                        // obtained and no registration is pending.
                        if (!ne.NeedsRegistration)
                        {
                            await ne.GetRobotsAsync(CancellationToken.None)
                                .ConfigureAwait(false);

                            // best-effort: если плагин был добавлен позже (или config менялся), подтянуть в NE текущую раскладку зала.
                            await tablesSync.SyncOnceAsync()
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Failed to initialize RennoZa: NE API is unavailable", ex);
                    }
                });

                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
                    CommandsMenuTitle,
                    ui.OpenGlobalCommands));

                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
                    RobotsStatusMenuTitle,
                    ui.OpenRobotsStatus));

                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(
                    "Brinetec: Подключить к NE",
                    ui.OpenRegistration));



                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen(
                    CommandsMenuTitle,
                    ui.OpenOrderCommands));

                subscriptions.Push(PluginContext.Notifications.OrderChanged
                    .Subscribe(triggers.OnOrderChanged));

                // Hall layout changes only request a sync; the tables sync timer sends it.
                subscriptions.Push(PluginContext.Notifications.TableChanged
                    .Subscribe(_ => tablesSync.ScheduleSync()));

                subscriptions.Push(PluginContext.Notifications.RestaurantSectionChanged
                    .Subscribe(_ => tablesSync.ScheduleSync()));

                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen
                    .Subscribe(triggers.OnNavigatingToPaymentScreen));

                // This notification's handler must return a value, so the lambda runs the trigger
                // hook and then returns null.
                subscriptions.Push(PluginContext.Notifications.CashChequePrinting
                    .Subscribe(orderId =>
                    {
                        triggers.OnBeforeDoCheque(orderId);
                        return null;
                    }));


                // The timers start only after every registration has succeeded; if any
                // registration throws, neither the poller nor the sync timer runs.
                polling.Start();
                tablesSync.Start();
            }
            catch (Exception e)
            {
                // The plugin object still exists after this, holding only the fields set before
                // the failure.
                _logger.Error("Failed to initialize RennoZa", e);
            }
        }

        /// <summary>
        /// Timers are stopped before the subscriptions are released; the null checks cover a
        /// constructor that failed before creating them.
        /// </summary>
        public void Dispose()
        {
            polling?.Dispose();
            tablesSync?.Dispose();

            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Secrets are logged only as present or absent: a null or empty value shows
        /// "&lt;empty&gt;", and any other value shows "&lt;set&gt;".
        /// </summary>
        internal static string MaskSecret(string value) => string.IsNullOrEmpty(value) ? "<empty>" : "<set>";

        /// <summary>
        /// A failure while reading settings is logged and never stops the constructor.
        /// </summary>
        private static void LogSettings()
        {
            try
            {
                _logger.Info(
                    $"Current settings: NeBaseUrl: {Settings.Default.NeBaseUrl}, " +
                    $"NeApiKey: {MaskSecret(Settings.Default.NeApiKey)}, " +
                    $"NeApiSecret: {MaskSecret(Settings.Default.NeApiSecret)}, " +
                    $"NeCustomerId: {Settings.Default.NeCustomerId}, " +
                    $"{nameof(Settings.Default.PollingIntervalMs)}: {Settings.Default.PollingIntervalMs}, " +
                    $"{nameof(Settings.Default.TaskTimeoutMs)}: {Settings.Default.TaskTimeoutMs}, " +
                    $"MapName: {Settings.Default.MapName}, " +
                    $"WashingPoint: {Settings.Default.WashingPoint}, " +
                    $"QrPaymentTypeNameContains: {Settings.Default.QrPaymentTypeNameContains}, " +
                    $"{nameof(Settings.Default.CleanupAutoEnabled)}: {Settings.Default.CleanupAutoEnabled}, " +
                    $"{nameof(Settings.Default.CleanupAutoAfterOrderClosed)}: {Settings.Default.CleanupAutoAfterOrderClosed}, " +
                    $"{nameof(Settings.Default.CleanupAutoTimerAfterDeliveryMinutes)}: {Settings.Default.CleanupAutoTimerAfterDeliveryMinutes}, " +
                    $"BarCookingPlaceTypes: {Settings.Default.BarCookingPlaceTypes}, " +
                    $"sbp_module_id: {Settings.Default.sbp_module_id}");
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to log current settings", ex);
            }
        }
    }
}
