/*
 * Tracks NE robot tasks and polls their status on a timer until they finish, fail or time out.
 * Each tick walks a copy of the entries and asks NE for each status. IN_PROCESS tasks are kept and
 * the rest are removed, with a toast for timeouts and FAILED tasks. An HTTP 429 pauses all polling
 * for 30 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Resto.Front.Api.RennoZa.Logger;

namespace Resto.Front.Api.RennoZa
{
    internal sealed class TaskPollingManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("TaskPollingManager");

        private readonly BrinetecConfig config;
        private readonly NeApiClient ne;

        /// <summary>
        /// Shared between callers and the timer tick; task ids that differ only in case are one
        /// entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, ActiveTask> tasks =
            new ConcurrentDictionary<string, ActiveTask>(StringComparer.OrdinalIgnoreCase);

        private Timer timer;
        /// <summary>
        /// Set to 1 while a tick runs, so a timer callback returns at once instead of overlapping a
        /// tick that is still awaiting NE responses.
        /// </summary>
        private int isTickRunning;

        /// <summary>
        /// Tick count until which polling is paused after an HTTP 429 response
        /// </summary>
        private int throttledUntilTick;

        public TaskPollingManager(BrinetecConfig config, NeApiClient ne)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.ne = ne ?? throw new ArgumentNullException(nameof(ne));
        }

        public void Start()
        {
            if (timer != null) return;

            // Both the first delay and the period come from PollingIntervalMs; the default 3000
            // gives a first tick after 3 s and then one every 3 s.
            timer = new Timer(
                _ =>
                {
                    _ = TickAsync();
                },
                null,
                TimeSpan.FromMilliseconds(config.PollingIntervalMs),
                TimeSpan.FromMilliseconds(config.PollingIntervalMs));
        }

        public void Track(string taskId, string taskType, string tablePoint)
        {
            // Blank ids are ignored. Tracking the same id again replaces the entry and restarts
            // its timeout from now.
            if (string.IsNullOrWhiteSpace(taskId))
                return;

            tasks[taskId] = new ActiveTask
            {
                TaskId = taskId,
                TaskType = taskType,
                TablePoint = tablePoint,
                StartedAt = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// Compares type and table ignoring case; two nulls compare equal, so a null table matches
        /// entries tracked without one.
        /// </summary>
        public bool HasActiveTaskForTable(string taskType, string tablePoint)
        {
            return tasks.Values.Any(t =>
                string.Equals(t.TaskType, taskType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.TablePoint, tablePoint, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a sorted copy, so callers can enumerate it while ticks add or remove entries.
        /// </summary>
        public IReadOnlyCollection<ActiveTask> Snapshot()
        {
            return tasks.Values
                .OrderBy(t => t.TaskType)
                .ThenBy(t => t.TablePoint)
                .ToList();
        }

        private async Task TickAsync()
        {
            if (Interlocked.Exchange(ref isTickRunning, 1) == 1)
                return; // дублирующий тик — пропускаем

            try
            {
                int now = Environment.TickCount;
                int until = Volatile.Read(ref throttledUntilTick);
                // Wrap-safe comparison of TickCount; a value of 0 means no throttle. A pause that
                // has passed is cleared, so the comparison cannot wrap negative again later.
                if (until != 0 && unchecked(now - until) < 0)
                    return; // глобальный троттлинг из-за 429
                if (until != 0)
                    Volatile.Write(ref throttledUntilTick, 0);

                var utcNow = DateTimeOffset.UtcNow;
                // The loop runs over a copy, so entries can be removed during it, and tasks
                // tracked mid-tick wait for the next tick.
                var snapshot = tasks.Values.ToList();
                if (snapshot.Count == 0)
                    return;

                foreach (var t in snapshot)
                {
                    // With the default TaskTimeoutMs of 300000, a task still tracked five minutes
                    // after Track is dropped with a toast, without asking NE.
                    if (utcNow - t.StartedAt > TimeSpan.FromMilliseconds(config.TaskTimeoutMs))
                    {
                        tasks.TryRemove(t.TaskId, out _);
                        UiMessages.ToastError(
                            $"Тайм-аут выполнения задачи: {TaskLocalization.Localize(t.TaskType)}.");
                        continue;
                    }

                    try
                    {
                        var statusEnv = await ne.GetTaskStatusAsync(t.TaskId, CancellationToken.None)
                            .ConfigureAwait(false);

                        var taskStatus = statusEnv?.Data;

                        if (statusEnv?.Errors?.Count > 0)
                        {
                            _logger.Info($"NE task status response contains {statusEnv.Errors.Count} error(s)");
                            var error = statusEnv.Errors.FirstOrDefault();
                            // NO_SUCH_TASK_EXCEPTION drops the entry, but any Data in the same
                            // response is still processed below.
                            if (error.ErrorCode == "NO_SUCH_TASK_EXCEPTION")
                            {
                                tasks.TryRemove(t.TaskId, out _);
                            }
                        }

                        if (taskStatus == null)
                            continue;

                        // A null status becomes empty and, like any value other than IN_PROCESS,
                        // counts as terminal.
                        var status = (taskStatus.Status ?? "").Trim().ToUpperInvariant();

                        // Запоминаем робота из статуса (если есть) для дальнейших 429-ошибок
                        if (status == "IN_PROCESS")
                        {
                            // TryGetValue returns the live entry, so the robot details are written
                            // in place, and only while the task is still tracked.
                            if (taskStatus.Robot?.Id != null && tasks.TryGetValue(t.TaskId, out var tracked))
                            {
                                tracked.RobotId = taskStatus.Robot.Id.Value;
                                tracked.RobotName = taskStatus.Robot.Alias ?? taskStatus.Robot.Sn ?? taskStatus.Robot.Model;
                            }
                            continue;
                        }

                        // терминальные статусы
                        tasks.TryRemove(t.TaskId, out _);

                        // Only FAILED produces a toast; other terminal statuses end tracking
                        // silently.
                        if (status == "FAILED")
                        {
                            var who = DisplayRobotName(taskStatus.Robot);
                            var code = string.IsNullOrWhiteSpace(taskStatus.ErrorCode) ? "UNKNOWN" : taskStatus.ErrorCode.Trim();
                            UiMessages.ToastError(NeErrorCatalog.FormatError(who, t.TaskType, code));
                        }
                    }
                    catch (InvalidOperationException httpEx) when (httpEx.Message?.Contains(" 429") == true)
                    {
                        // A 429 is recognised from the exception message text. The pause is stored
                        // as a tick deadline 30000 ms ahead, which is ten ticks at the default
                        // interval, and the remaining tasks of this tick wait.
                        Volatile.Write(ref throttledUntilTick, Environment.TickCount + 30000);
                        _logger.Warn("BRINETEC polling throttled (429)");
                        break; // не продолжаем доспрашивать остальные задачи в этом тике
                    }
                    catch (InvalidOperationException e)
                    {
                        // Any other InvalidOperationException stops tracking the task for good,
                        // with no toast.
                        _logger.Error("Failed to get task status from NE", e);
                        _logger.Info($"Removing task after NE error: {t.TaskId}");
                        tasks.TryRemove(t.TaskId, out _);
                        continue;
                    }
                    catch (Exception e)
                    {
                        _logger.Warn("Failed to poll task status", e);
                        // не удаляем — попробуем следующий цикл (или таймаут)
                    }
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception or early return never leaves
                // polling locked.
                Interlocked.Exchange(ref isTickRunning, 0);
            }
        }

        /// <summary>
        /// Falls back from alias to serial to model, skipping null or whitespace values, and ends
        /// with the generic "Робот".
        /// </summary>
        internal static string DisplayRobotName(NeRobotInfo robot)
        {
            if (!string.IsNullOrWhiteSpace(robot?.Alias))
                return robot.Alias;

            if (!string.IsNullOrWhiteSpace(robot?.Sn))
                return robot.Sn;

            if (!string.IsNullOrWhiteSpace(robot?.Model))
                return robot.Model;

            return "Робот";
        }

        public void Dispose()
        {
            // Stops the timer and forgets all tracked tasks; a tick already running still finishes
            // its copied list.
            timer?.Dispose();
            timer = null;
            tasks.Clear();
        }

        internal sealed class ActiveTask
        {
            public string TaskId { get; set; }
            public string TaskType { get; set; }
            public string TablePoint { get; set; }
            public DateTimeOffset StartedAt { get; set; }

            /// <summary>
            /// RobotId and RobotName stay null until a status reports IN_PROCESS with a robot id.
            /// </summary>
            public int? RobotId { get; set; }
            public string RobotName { get; set; }
        }
    }
}
