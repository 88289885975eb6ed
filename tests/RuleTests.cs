/*
 * Checks the rules the jobs depend on. These are the NeErrorCatalog and TaskLocalization texts,
 * and how BrinetecConfigLoader checks and parses Settings.Default. They also cover the plug-in's
 * error paths: failed commands, polling timeouts, 429 pauses, orders without a table and a missing
 * SBP link. The config tests write to the shared Settings.Default, so each one first calls
 * Terminal.SetConnection, and the parsing test puts BarCookingPlaceTypes back to Бар at its end.
 */
using System;
using System.Reflection;
using System.Threading;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.RennoZa.Properties;
using Xunit;

namespace Resto.Front.Api.RennoZa.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("E_STOP", "Робот R1: АВАРИЙНАЯ ОСТАНОВКА. Красная кнопка нажата")]
        [InlineData("manual_mode", "Робот R1: переведён в ручной режим (открыты настройки)")]
        [InlineData("OBSTACLE", "Робот R1: обнаружено препятствие на маршруте")]
        [InlineData("LOW_BATTERY", "Робот R1: низкий заряд батареи")]
        [InlineData("TASK_FAILED", "Робот R1: ошибка выполнения задачи Уборка посуды. Код: TASK_FAILED")]
        [InlineData("X42", "Робот R1: ошибка Уборка посуды. Код: X42")]
        public void ErrorCatalogFormatsEachCode(string code, string expected)
        {
            // The task type is passed in lower case yet shows as Уборка посуды. Only TASK_FAILED
            // and the unknown X42 add Код, each with its own wording.
            Assert.Equal(expected, NeErrorCatalog.FormatError("R1", "cleanup", code));
        }

        [Fact]
        public void ErrorCatalogFillsBlanksAndMatchesPersistentCodesIgnoringCase()
        {
            // Blank input is filled in: a whitespace robot name becomes Робот, an empty task type
            // becomes задача and a null code becomes UNKNOWN.
            Assert.Equal("Робот Робот: ошибка задача. Код: UNKNOWN", NeErrorCatalog.FormatError(" ", "", null));
            Assert.True(NeErrorCatalog.IsPersistentRepeating("e_stop"));
            Assert.False(NeErrorCatalog.IsPersistentRepeating("TASK_FAILED"));
            Assert.False(NeErrorCatalog.IsPersistentRepeating(null));
        }

        [Fact]
        public void TaskLocalizationMapsKnownTypesAndKeepsOthers()
        {
            Assert.Equal("Уборка посуды", TaskLocalization.Localize("CLEANUP"));
            Assert.Equal("custom", TaskLocalization.Localize("custom"));
            // Unknown types come back unchanged, whitespace included, with no trimming.
            Assert.Equal(" ", TaskLocalization.Localize(" "));
        }

        [Theory]
        [InlineData("NeBaseUrl", "ne_base_url")]
        [InlineData("NeApiKey", "ne_api_key")]
        [InlineData("NeApiSecret", "ne_api_secret")]
        [InlineData("NeCustomerId", "ne_customer_id")]
        public void ConfigLoaderRequiresEachConnectionSetting(string setting, string name)
        {
            Terminal.SetConnection("http://127.0.0.1:5080/");
            // A single space counts as missing. The error names the config key, so NeApiKey is
            // reported as ne_api_key.
            Settings.Default[setting] = " ";
            Assert.Equal($"Config error: {name} is required.", Assert.Throws<InvalidOperationException>(() => BrinetecConfigLoader.Load()).Message);
        }

        [Theory]
        [InlineData(" Бар; Кафе ,,", new[] { "Бар", "Кафе" })]
        [InlineData(" ;, ", new[] { "Бар" })]
        public void ConfigLoaderParsesBarCookingPlaceTypes(string raw, string[] expected)
        {
            Terminal.SetConnection("http://127.0.0.1:5080/");
            Settings.Default["BarCookingPlaceTypes"] = raw;
            // Entries split on ; and , are trimmed and empty ones dropped. When nothing is left,
            // as with " ;, ", the list falls back to Бар.
            Assert.Equal(expected, BrinetecConfigLoader.Load().BarCookingPlaceTypes);
            // Puts back Бар, since Settings.Default outlives this test.
            Settings.Default["BarCookingPlaceTypes"] = "Бар";
        }

        [Fact]
        public void CommandShowsNesError()
        {
            using var t = new Terminal();
            // With both robots failed, the command must show the error text No free robot and must
            // not print the success message.
            t.Ne.Command("fail R1 E_STOP");
            t.Ne.Command("fail R2 LOW_BATTERY");
            t.Answers.Enqueue(0);
            t.Host.PressPluginsMenu("Brinetec: Команды");
            Assert.True(t.Host.Printed("[ERROR MESSAGE] BRINETEC: No free robot"));
            Assert.False(t.Host.Printed("Команда отправлена"));
        }

        [Fact]
        public void PollingReportsTimeout()
        {
            // A 300 ms task timeout lets the timeout message, with the localized type Маркетинг,
            // appear within the wait.
            using var t = new Terminal(taskTimeoutMs: 300);
            t.SendMarketing();
            Terminal.WaitFor(() => t.Host.Printed("Тайм-аут выполнения задачи: Маркетинг."));
        }

        /// <summary>A task NE no longer knows is dropped; a 429 pauses the next ticks.</summary>
        [Theory]
        [InlineData("clear R1", "NE task status response contains 1 error(s)")]
        [InlineData("throttle 1", "polling throttled (429)")]
        public void PollingStopsAskingAfter(string neCommand, string logged)
        {
            using var t = new Terminal();
            var taskId = t.SendMarketing();
            t.Ne.Command(neCommand);
            Terminal.WaitFor(() => t.Host.Printed(logged));
            // Polls are counted once the log line appears and must not grow over the next second.
            var polls = t.Polls(taskId);
            Thread.Sleep(1000);
            Assert.Equal(polls, t.Polls(taskId));
        }

        [Fact]
        public void PollingGoesOnLongAfterA429Pause()
        {
            using var t = new Terminal();
            var taskId = t.SendMarketing();
            // A 429 pause that ended about 24.8 days ago: the tick count wraps past it in a second.
            var polling = typeof(RennoZa).GetField("polling", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(t.Plugin);
            // Worked example: with TickCount at 5000 the field becomes −2147477648. Then 5000
            // minus that is 2147482648, just under int.MaxValue, and one second later the int
            // difference wraps to negative.
            typeof(TaskPollingManager).GetField("throttledUntilTick", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(polling, unchecked(Environment.TickCount + int.MinValue + 1000));
            // After 1.5 s the wrap has passed, and polls must still rise over another second.
            Thread.Sleep(1500);
            var polls = t.Polls(taskId);
            Thread.Sleep(1000);
            Assert.True(t.Polls(taskId) > polls);
        }

        [Fact]
        public void OrderWithoutTableStartsNothing()
        {
            using var t = new Terminal();
            // An order with no table: the command button prints its message, and neither Pay nor
            // Close may send any POST v1/scenarios request.
            var order = t.Host.CreateOrder(null);
            t.Host.AddItem(order, new ProductItem("Чай", 100, 1));
            t.Host.PressOrderEditScreen("Brinetec: Команды", order);
            Assert.True(t.Host.Printed("У заказа нет стола: команда не отправлена."));
            t.Host.Pay(order);
            t.Host.Close(order);
            Thread.Sleep(500);
            Assert.DoesNotContain(t.Ne.Requests, r => r.StartsWith("POST v1/scenarios/"));
        }

        [Fact]
        public void MissingSbpLinkShowsQrUrlErrorAndSendsNothing()
        {
            // With sbp: false, paying must print the qr_url error and send no scenario within 300
            // ms.
            using var t = new Terminal(sbp: false);
            t.Host.Pay(t.Host.CreateOrder(t.Table1));
            Assert.True(t.Host.Printed("не удалось определить qr_url для СБП"));
            Thread.Sleep(300);
            Assert.DoesNotContain(t.Ne.Requests, r => r.StartsWith("POST v1/scenarios/"));
        }
    }
}
