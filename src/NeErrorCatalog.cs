/*
 * Turns NE robot error codes into Russian operator messages and marks which codes describe a
 * lasting robot condition. Codes are matched case-insensitively in both places.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.RennoZa
{
    internal static class NeErrorCatalog
    {
        private static readonly HashSet<string> PersistentRepeating = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "E_STOP",
            "MANUAL_MODE",
            "OBSTACLE",
            "LOW_BATTERY"
        };

        /// <summary>
        /// Null is never persistent; membership ignores case, so "e_stop" counts the same as
        /// "E_STOP".
        /// </summary>
        public static bool IsPersistentRepeating(string errorCode)
        {
            return errorCode != null && PersistentRepeating.Contains(errorCode);
        }

        /// <summary>
        /// Blank inputs are replaced first, so the result is never empty. For example,
        /// FormatError(null, "cleanup", null) yields "Робот Робот: ошибка Уборка посуды. Код:
        /// UNKNOWN".
        /// </summary>
        public static string FormatError(string robotDisplayName, string taskType, string errorCode)
        {
            robotDisplayName = string.IsNullOrWhiteSpace(robotDisplayName) ? "Робот" : robotDisplayName;
            taskType = string.IsNullOrWhiteSpace(taskType) ? "задача" : TaskLocalization.Localize(taskType);
            errorCode = string.IsNullOrWhiteSpace(errorCode) ? "UNKNOWN" : errorCode;

            // The switch uses the upper-cased code, but the message keeps the code as passed in.
            // The four condition codes give fixed text without the task type, while TASK_FAILED
            // and unknown codes include both the task and the code.
            switch (errorCode.ToUpperInvariant())
            {
                case "E_STOP":
                    return "Робот " + robotDisplayName +
                           ": АВАРИЙНАЯ ОСТАНОВКА. Красная кнопка нажата";
                case "MANUAL_MODE":
                    return "Робот " + robotDisplayName +
                           ": переведён в ручной режим (открыты настройки)";
                case "OBSTACLE":
                    return "Робот " + robotDisplayName +
                           ": обнаружено препятствие на маршруте";
                case "LOW_BATTERY":
                    return "Робот " + robotDisplayName +
                           ": низкий заряд батареи";
                case "TASK_FAILED":
                    return "Робот " + robotDisplayName +
                           ": ошибка выполнения задачи " + taskType +
                           ". Код: " + errorCode;
                default:
                    return "Робот " + robotDisplayName +
                           ": ошибка " + taskType +
                           ". Код: " + errorCode;
            }
        }
    }
}
