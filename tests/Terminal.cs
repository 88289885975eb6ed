using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using NeServer;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.RennoZa.Properties;
using Xunit;

// The plug-in reads the static PluginContext, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.RennoZa.Tests
{
    /// <summary>
    /// The NE stand-in on a free 127.0.0.1 port, the in-memory host with a hall of two tables and
    /// the SBP stand-in, and the real plug-in created on them as the host does.
    /// </summary>
    public sealed class Terminal : IDisposable
    {
        public const int SbpModuleId = 1001;

        public readonly RobotServer Ne;
        public readonly InMemoryHost Host = new InMemoryHost();
        public readonly ITable Table1;
        public readonly ITable Table2;
        public readonly Queue<int> Answers = new Queue<int>();
        public readonly RennoZa Plugin;

        public Terminal(bool registered = true, string apiKey = "key", int taskTimeoutMs = 300000, bool sbp = true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Ne = new RobotServer(port, new[] { "R1", "R2" }) { TaskDuration = TimeSpan.FromSeconds(30) };
            Ne.Start();

            SetConnection($"http://127.0.0.1:{port}/");
            Settings.Default["NeApiKey"] = apiKey;
            Settings.Default["PollingIntervalMs"] = 200;
            Settings.Default["TaskTimeoutMs"] = taskTimeoutMs;
            Settings.Default["sbp_module_id"] = SbpModuleId;

            Table1 = Host.AddTable("Зал", 1);
            Table2 = Host.AddTable("Зал", 2);
            Host.Chooser = (title, items) => Answers.Dequeue();
            if (sbp)
                SbpPluginStandIn.Register(Host, SbpModuleId);
            if (registered)
                new HttpClient().PostAsync($"http://127.0.0.1:{port}/v1/auth/register",
                    new StringContent("{\"customer_id\":\"cafe\",\"api_key\":\"key\",\"api_secret\":\"secret\"}", Encoding.UTF8, "application/json")).Wait();

            Plugin = new RennoZa();
            if (registered && apiKey != "")
                WaitFor(() => Sent("POST v1/tables/sync").Count == 1);
        }

        public static void SetConnection(string baseUrl)
        {
            Settings.Default["NeBaseUrl"] = baseUrl;
            Settings.Default["NeApiKey"] = "key";
            Settings.Default["NeApiSecret"] = "secret";
            Settings.Default["NeCustomerId"] = "cafe";
        }

        /// <summary>Bodies of the requests NE took whose method and path start with the prefix.</summary>
        public List<JsonNode> Sent(string prefix) =>
            Ne.Requests.Where(r => r.StartsWith(prefix)).Select(r => r.Split(' ', 3)[2]).Select(b => b.Length > 0 ? JsonNode.Parse(b) : null).ToList();

        public int Polls(string taskId) => Ne.Requests.Count(r => r.StartsWith("GET v1/tasks/" + taskId));

        /// <summary>Sends Маркетинг from the plug-ins menu and returns NE's task id once the plug-in polls it.</summary>
        public string SendMarketing()
        {
            Answers.Enqueue(0);
            Host.PressPluginsMenu("Brinetec: Команды");
            WaitFor(() => Ne.Requests.Any(r => r.StartsWith("GET v1/tasks/")));
            return Ne.Requests.First(r => r.StartsWith("GET v1/tasks/")).Split(' ')[1].Substring("v1/tasks/".Length);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Ne.Dispose();
        }
    }
}
