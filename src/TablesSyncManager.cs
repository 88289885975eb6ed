/*
 * Sends the hall and table layout to NE at most once per timer period, and only when asked.
 * Callers set a request flag. The timer fires first after one minute and then every five minutes;
 * it consumes the flag and builds and sends one sync request. SyncOnceAsync sets and consumes the
 * flag at once for an immediate sync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.RennoZa.Logger;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// Периодический best-effort sync залов/столов в NE (tables/sync).
    /// Мотивация: при добавлении плагина, NE может не знать о текущих залах/столах.
    /// Делает sync примерно раз в 5 минут.
    /// </summary>
    internal sealed class TablesSyncManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("TablesSyncManager");

        private readonly BrinetecConfig config;
        private readonly NeApiClient ne;

        private Timer timer;
        private int syncRequested;

        public TablesSyncManager(BrinetecConfig config, NeApiClient ne)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.ne = ne ?? throw new ArgumentNullException(nameof(ne));
        }

        public void Start()
        {
            // Start does nothing while a timer exists; after Dispose, a new call creates a fresh
            // timer.
            if (timer != null) return;

            timer = new Timer(
                _ =>
                {
                    _ = SyncIfRequestedAsync();
                },
                null,
                TimeSpan.FromMinutes(1),
                TimeSpan.FromMinutes(5));
        }

        public void ScheduleSync()
        {
            // Several requests between ticks collapse into one sync, because the flag is simply
            // set to 1.
            Interlocked.Exchange(ref syncRequested, 1);
        }

        public async Task SyncOnceAsync()
        {
            Interlocked.Exchange(ref syncRequested, 1);
            await SyncIfRequestedAsync().ConfigureAwait(false);
        }

        private async Task SyncIfRequestedAsync()
        {
            // Exchange reads and clears the flag in one step, so concurrent callers cannot both
            // send for the same request. A skipped or failed sync also clears it, and nothing is
            // retried until another request arrives.
            if (Interlocked.Exchange(ref syncRequested, 0) == 0)
                return;

            try
            {
                NeTablesSyncRequest req;
                string reason;

                if (!IikoOrganizationSnapshotProvider.TryBuildTablesSyncRequest(out req, out reason))
                {
                    _logger.Warn($"BRINETEC tables/sync skipped: {reason}");
                    return;
                }

                await ne.SyncTablesAsync(req, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to sync tables to NE", e);
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
