using System;
using System.Collections.Generic;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// Shared localization helpers for tasks.
    /// </summary>
    internal static class TaskLocalization
    {
        /// <summary>
        /// Maps task type to localized title in Russian (e.g. cleanup -> "Уборка посуды").
        /// </summary>
        public static string Localize(string taskType)
        {
            // Null or blank input comes back unchanged, not as a title.
            if (string.IsNullOrWhiteSpace(taskType))
                return taskType;

            // Unknown types come back as given, so new task types still show something readable.
            return Map.TryGetValue(taskType, out var title) ? title : taskType;
        }

        private static readonly Dictionary<string, string> Map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["send_menu"] = "Доставка меню",
                ["cleanup"] = "Уборка посуды",
                ["cleanup_auto"] = "Авто-уборка",
                ["qr_payment"] = "Оплата по QR",
                ["send_dish"] = "Доставка блюд",
                ["marketing"] = "Маркетинг",
            };
    }
}
