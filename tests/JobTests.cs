/*
 * Runs each plug-in job end to end. Every test builds a Terminal and drives the plug-in through
 * InMemoryHost calls such as button presses, CreateOrder, AddItem, Pay and Close. It then checks
 * three things: the request lines in t.Ne.Requests, the JSON bodies that t.Sent returns for one
 * request kind, and the lines the host printed. Before a press that opens chooser popups, indexes
 * are queued on t.Answers, one per popup. Effects that show up later are awaited with
 * Terminal.WaitFor instead of being asserted at once; these include task polls and the scenarios
 * started by a cheque or a close.
 */
using System.Linq;
using System.Threading;
using Resto.Front.Api.InMemory;
using Xunit;

namespace Resto.Front.Api.RennoZa.Tests
{
    /// <summary>One test a job, through the real plug-in on the in-memory host and the NE stand-in.</summary>
    public class JobTests
    {
        [Fact]
        public void StartUpGetsTokenRobotsAndSyncsTablesThenRegistersButtons()
        {
            using var t = new Terminal();
            // Each request line starts with its method and path, so only the first two words are
            // compared. The expected order puts register and token first, then robots, then the
            // first tables sync, all before any button exists.
            Assert.Equal(new[] { "POST v1/auth/register", "POST v1/auth/token", "GET v1/robots", "POST v1/tables/sync" },
                t.Ne.Requests.Select(r => string.Join(" ", r.Split(' ').Take(2))));
            // The first section of the first sync body must list both tables by their Guid ids,
            // Table1 before Table2.
            var tables = t.Sent("POST v1/tables/sync")[0]["sections"][0]["tables"].AsArray();
            Assert.Equal(new[] { t.Table1.Id.ToString(), t.Table2.Id.ToString() }, tables.Select(x => (string)x["id"]));
            // Start-up must end with three plugins menu buttons in exactly this order and a single
            // order-screen button.
            Assert.Equal(new[] { "Brinetec: Команды", "Brinetec: Статус роботов", "Brinetec: Подключить к NE" }, t.Host.PluginsMenuButtons.Select(b => b.Caption));
            Assert.Equal("Brinetec: Команды", t.Host.OrderEditScreenButtons.Single().Caption);
        }

        [Fact]
        public void WithoutApiKeyRegistersNothingAndLogsConfigError()
        {
            // An empty API key must stop start-up before any button is added. The failure shows
            // only as the printed config error.
            using var t = new Terminal(apiKey: "");
            Assert.Empty(t.Host.PluginsMenuButtons);
            Assert.Empty(t.Host.OrderEditScreenButtons);
            Assert.True(t.Host.Printed("Config error: ne_api_key is required."));
        }

        [Fact]
        public void ConnectRegistersAnUnknownCustomerAndSyncsTheHall()
        {
            using var t = new Terminal(registered: false);
            // The unregistered terminal's start-up is left to settle at one recorded request
            // before Connect is pressed.
            Terminal.WaitFor(() => t.Ne.Requests.Count == 1);
            t.Host.PressPluginsMenu("Brinetec: Подключить к NE");
            Assert.True(t.Host.Printed("Brinetec: Подключить к NE: Терминал подключён к NE."));
            Assert.Single(t.Sent("POST v1/auth/register"));
            Assert.Single(t.Sent("POST v1/tables/sync"));
            // The second press must print the already-connected message. The register and sync
            // counts are checked before this press.
            t.Host.PressPluginsMenu("Brinetec: Подключить к NE");
            Assert.True(t.Host.Printed("Терминал уже подключён к NE."));
        }

        [Fact]
        public void MarketingFromPluginsMenuCreatesATrackedTask()
        {
            using var t = new Terminal();
            var taskId = t.SendMarketing();
            // A marketing scenario sent from the plugins menu carries an empty destination_points
            // array.
            Assert.Empty(t.Sent("POST v1/scenarios/marketing").Single()["destination_points"].AsArray());
            Assert.True(t.Host.Printed("[MESSAGE] BRINETEC: Команда отправлена"));
            // At least two polls of the returned task id show the task is tracked after being
            // sent.
            Terminal.WaitFor(() => t.Polls(taskId) >= 2);
        }

        [Fact]
        public void MenuDeliveryFromPluginsMenuGoesToTheChosenTable()
        {
            using var t = new Terminal();
            // Two answers are queued, one per popup; the table chosen must come out as Table2, the
            // second table.
            t.Answers.Enqueue(1);
            t.Answers.Enqueue(1);
            t.Host.PressPluginsMenu("Brinetec: Команды");
            Assert.Equal(t.Table2.Id.ToString(), (string)t.Sent("POST v1/scenarios/send-menu").Single()["destination_points"][0]);
        }

        [Fact]
        public void CleanupFromOrderScreenGoesToTheOrdersTableAndWashingPoint()
        {
            using var t = new Terminal();
            var order = t.Host.CreateOrder(t.Table2);
            // One answer is enough here because the order already has Table2. The cleanup must go
            // to that table and then to WASHING_1, in that order.
            t.Answers.Enqueue(1);
            t.Host.PressOrderEditScreen("Brinetec: Команды", order);
            var points = t.Sent("POST v1/scenarios/clean-tables").Single()["destination_points"].AsArray();
            Assert.Equal(new[] { t.Table2.Id.ToString(), "WASHING_1" }, points.Select(p => (string)p));
            Assert.True(t.Host.Printed("Команда отправлена"));
        }

        [Fact]
        public void RobotsStatusListsRobotsAndTrackedTasks()
        {
            using var t = new Terminal();
            var order = t.Host.CreateOrder(t.Table2);
            // Answer 0 on the order screen starts the menu delivery that the status text below
            // reports for table 2.
            t.Answers.Enqueue(0);
            t.Host.PressOrderEditScreen("Brinetec: Команды", order);
            // Two task polls are awaited before pressing status, so the task line already carries
            // robot R1.
            Terminal.WaitFor(() => t.Ne.Requests.Count(r => r.StartsWith("GET v1/tasks/")) >= 2);
            t.Host.PressPluginsMenu("Brinetec: Статус роботов");
            // Robot lines come first, then the Задачи header, then one line per tracked task, all
            // joined with \n.
            Assert.True(t.Host.Printed("R1: BUSY\nR2: FREE\nЗадачи:\nДоставка меню, стол 2, робот R1"));
        }

        [Fact]
        public void CashChequeSendsQrScenarioWithSbpLinkAndBill()
        {
            using var t = new Terminal();
            var order = t.Host.CreateOrder(t.Table1);
            var pizza = new ProductItem("Пицца", 500, 2);
            pizza.Modifiers.Add(new ModifierItem("Сыр", 50, 1));
            pizza.Modifiers.Add(new ModifierItem("Лук", 0, 1));
            t.Host.AddItem(order, pizza);
            t.Host.AddItem(order, new ProductItem("Суп", 200, 1) { Deleted = true });
            var half = new CompoundItem { Amount = 1, Primary = new Component("Маргарита", 300, 1), Secondary = new Component("Пепперони", 350, 1) };
            half.Primary.ModifierList.Add(new ModifierItem("Бортик", 40, 1));
            half.Modifiers.Add(new ModifierItem("Соус", 30, 1));
            t.Host.AddItem(order, half);

            // Pay first opens the payment screen and then runs the cheque handlers. The QR
            // scenario appears only later, hence the wait.
            t.Host.Pay(order);

            Terminal.WaitFor(() => t.Sent("POST v1/scenarios/qr-scenario").Count == 1);
            var qr = t.Sent("POST v1/scenarios/qr-scenario").Single();
            // Sum 1770: the pizza is 500 × 2 = 1000, plus Сыр 50 and Лук 0, giving 1050. The
            // deleted soup adds nothing. The half-and-half is Маргарита 300 + Бортик 40 +
            // Пепперони 350 + Соус 30 = 720, and 1050 + 720 = 1770.
            Assert.Equal($"https://sbp.invalid/pay?order={order.Id}&sum=1770", (string)qr["qr_url"]);
            Assert.Equal(t.Table1.Id.ToString(), (string)qr["destination_points"][0]);
            // The bill leaves out the deleted soup and the zero-priced Лук. Each component is
            // followed by its own modifiers, the common Соус comes last, and lines break with
            // CRLF.
            Assert.Equal("Счёт #1\r\n\r\nПицца\r\n500 * 2 = 1000\r\nСыр\r\n50 * 1 = 50\r\n" +
                         "Маргарита\r\n300 * 1 = 300\r\nБортик\r\n40 * 1 = 40\r\nПепперони\r\n350 * 1 = 350\r\nСоус\r\n30 * 1 = 30\r\n" +
                         "\r\nОбщая сумма к оплате: 1770", (string)qr["bill"]);
        }

        [Fact]
        public void ClosingConfirmsQrPaymentAndStartsOneAutoCleanup()
        {
            using var t = new Terminal();
            var paid = t.Host.CreateOrder(t.Table1);
            t.Host.AddItem(paid, new ProductItem("Чай", 100, 1));
            t.Host.Pay(paid);
            Terminal.WaitFor(() => t.Ne.Requests.Any(r => r.StartsWith("GET v1/tasks/")));
            // The QR task id is cut from the first poll line: its second word is v1/tasks/
            // followed by the id, and the prefix is removed.
            var qrTaskId = t.Ne.Requests.First(r => r.StartsWith("GET v1/tasks/")).Split(' ')[1].Substring("v1/tasks/".Length);
            t.Host.Close(paid);
            Terminal.WaitFor(() => t.Sent("POST v1/scenarios/qr-pay").Count == 1);
            Assert.Equal(qrTaskId, (string)t.Sent("POST v1/scenarios/qr-pay")[0]["task_id"]);
            Terminal.WaitFor(() => t.Sent("POST v1/scenarios/clean-tables").Count == 1);
            var cleanup = t.Sent("POST v1/scenarios/clean-tables")[0];
            Assert.Equal(new[] { t.Table1.Id.ToString(), "WASHING_1" }, cleanup["destination_points"].AsArray().Select(p => (string)p));
            // A cleanup started by closing an order is flagged is_auto.
            Assert.True((bool)cleanup["is_auto"]);

            // Two change events for a closed order before NE answers its cleanup.
            var plain = t.Host.CreateOrder(t.Table2);
            t.Host.Close(plain);
            t.Host.Close(plain);
            // The cleanup is tracked once the plug-in polls it: the QR task and two cleanups.
            Terminal.WaitFor(() => t.Ne.Requests.Where(r => r.StartsWith("GET v1/tasks/")).Distinct().Count() == 3);
            // A further close on Table2, while that table's cleanup is tracked, must start
            // nothing. After the sleep the count stays at 2, one cleanup for each table.
            t.Host.Close(t.Host.CreateOrder(t.Table2));
            Thread.Sleep(500);
            Assert.Equal(2, t.Sent("POST v1/scenarios/clean-tables").Count);
        }

        [Fact]
        public void FailedTaskShowsTheCatalogMessage()
        {
            using var t = new Terminal();
            t.SendMarketing();
            t.Ne.Command("fail R1 E_STOP");
            // The E_STOP failure must reach the user as the catalog text, printed as an error
            // message with the BRINETEC source.
            Terminal.WaitFor(() => t.Host.Printed("[ERROR MESSAGE] BRINETEC: Робот R1: АВАРИЙНАЯ ОСТАНОВКА. Красная кнопка нажата"));
        }

        [Fact]
        public void AddedTableReachesNeWithTheNextSync()
        {
            using var t = new Terminal();
            var table = t.Host.AddTable("Веранда", 10);
            // The tables sync timer first ticks a minute after start.
            Terminal.WaitFor(() => t.Sent("POST v1/tables/sync").Count == 2, seconds: 75);
            // Index 1 is the timer's sync. The new Веранда table is searched for across all
            // sections, not only the first.
            var sections = t.Sent("POST v1/tables/sync")[1]["sections"].AsArray();
            Assert.Contains(table.Id.ToString(), sections.SelectMany(s => s["tables"].AsArray()).Select(x => (string)x["id"]));
        }

        [Fact]
        public void DisposeRemovesButtonsAndStopsPolling()
        {
            // The terminal is not in a using block, so the test can check state after Dispose.
            var t = new Terminal();
            var taskId = t.SendMarketing();
            t.Dispose();
            Assert.Empty(t.Host.PluginsMenuButtons);
            Assert.Empty(t.Host.OrderEditScreenButtons);
            // The poll count is sampled after Dispose and must stay the same over the next 600 ms.
            var polls = t.Polls(taskId);
            Thread.Sleep(600);
            Assert.Equal(polls, t.Polls(taskId));
        }
    }
}
