/*
 * Builds the plugin configuration from the application settings store. Load copies each setting
 * into a BrinetecConfig and its nested QR and auto-cleanup objects, and normalizes the map name
 * and the bar cooking place list. It validates last, so a missing NE connection value makes Load
 * throw instead of returning a partial config.
 */
using System;
using System.Linq;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// Property defaults apply only when a BrinetecConfig is built directly; the loader overwrites most
    /// of them from settings.
    /// </summary>
    internal sealed class BrinetecConfig
    {
        public string NeBaseUrl { get; set; }
        public string NeApiKey { get; set; }
        public string NeApiSecret { get; set; }
        public string NeCustomerId { get; set; }

        public string MapName { get; set; } = null;

        public int PollingIntervalMs { get; set; } = 3000;
        public int TaskTimeoutMs { get; set; } = 300000;

        public string WashingPoint { get; set; } = "WASHING_1";

        public QrConfig Qr { get; set; } = new QrConfig();
        public CleanupAutoConfig CleanupAuto { get; set; } = new CleanupAutoConfig();

        public string[] BarCookingPlaceTypes { get; set; } = new[] { "Бар" };

        /// <summary>
        /// Only the four NE connection values are checked; every other setting passes through
        /// unchanged, including zero or negative intervals.
        /// </summary>
        internal void Validate()
        {
            if (string.IsNullOrWhiteSpace(NeBaseUrl)) throw new InvalidOperationException("Config error: ne_base_url is required.");
            if (string.IsNullOrWhiteSpace(NeApiKey)) throw new InvalidOperationException("Config error: ne_api_key is required.");
            if (string.IsNullOrWhiteSpace(NeApiSecret)) throw new InvalidOperationException("Config error: ne_api_secret is required.");
            if (string.IsNullOrWhiteSpace(NeCustomerId)) throw new InvalidOperationException("Config error: ne_customer_id is required.");
        }
    }

    internal sealed class QrConfig
    {
        public string PaymentTypeNameContains { get; set; } = "СБП";
    }

    internal sealed class CleanupAutoConfig
    {
        public bool Enabled { get; set; } = true;
        public bool AfterOrderClosed { get; set; } = true;
        public int TimerAfterDeliveryMinutes { get; set; } = 12;
    }

    internal static class BrinetecConfigLoader
    {
        public static BrinetecConfig Load()
        {
            var def = Properties.Settings.Default;

            var cfg = new BrinetecConfig
            {
                NeBaseUrl = def.NeBaseUrl,
                NeApiKey = def.NeApiKey,
                NeApiSecret = def.NeApiSecret,
                NeCustomerId = def.NeCustomerId,

                PollingIntervalMs = def.PollingIntervalMs,
                TaskTimeoutMs = def.TaskTimeoutMs
            };
            // A blank or whitespace-only map name is stored as null rather than as an empty
            // string.
            cfg.MapName = string.IsNullOrWhiteSpace(def.MapName) ? null : def.MapName;

            cfg.WashingPoint = def.WashingPoint;
            cfg.Qr = new QrConfig { PaymentTypeNameContains = def.QrPaymentTypeNameContains };
            cfg.CleanupAuto = new CleanupAutoConfig
            {
                Enabled = def.CleanupAutoEnabled,
                AfterOrderClosed = def.CleanupAutoAfterOrderClosed,
                TimerAfterDeliveryMinutes = def.CleanupAutoTimerAfterDeliveryMinutes
            };

            cfg.BarCookingPlaceTypes = ParseBarCookingPlaceTypes(def.BarCookingPlaceTypes);

            // Validate throws InvalidOperationException; the plugin constructor catches and logs
            // it, and the services after the config are then never created.
            cfg.Validate();
            return cfg;
        }

        /// <summary>
        /// Splits on both ';' and ',', trims each piece and drops empty ones. For example "Бар;
        /// Кухня,," gives two entries, while a null, blank or all-separator value falls back to the
        /// single default "Бар".
        /// </summary>
        private static string[] ParseBarCookingPlaceTypes(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new[] { "Бар" };

            // The Where after Trim removes pieces that held only spaces, which RemoveEmptyEntries
            // alone would keep.
            var parts = raw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();

            return parts.Length == 0 ? new[] { "Бар" } : parts;
        }
    }
}
