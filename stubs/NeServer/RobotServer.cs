// Stand-in for the NE robot server (a server that commands the restaurant's robots): answers the NE
// protocol over HTTP on 127.0.0.1 from in-memory state: customers, tokens, robots, the synced tables as
// map points plus the washing point, and tasks. A task runs on a free robot and completes after
// TaskDuration; a QR task completes when qr-pay comes. Each request taken is printed and kept in Requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NeServer;

public sealed class RobotServer : IDisposable
{
    public const string WashingPoint = "WASHING_1";

    private static readonly string[] Scenarios = { "qr-scenario", "clean-tables", "send-menu", "send-dish", "marketing" };

    private readonly HttpListener listener = new HttpListener();
    private readonly object gate = new object();
    private readonly Dictionary<string, string> customers = new Dictionary<string, string>();
    private readonly HashSet<string> tokens = new HashSet<string>();
    private readonly List<Robot> robots;
    private readonly HashSet<string> points = new HashSet<string> { WashingPoint };
    private readonly Dictionary<string, RobotTask> tasks = new Dictionary<string, RobotTask>();
    private readonly List<string> requests = new List<string>();
    private int throttled;

    public RobotServer(int port, IEnumerable<string> robotNames)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        robots = robotNames.Select((name, i) => new Robot { Id = i + 1, Name = name }).ToList();
    }

    public TimeSpan TaskDuration { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Every request taken, as "METHOD path body".</summary>
    public List<string> Requests
    {
        get { lock (gate) return requests.ToList(); }
    }

    public void Start()
    {
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception e)
                {
                    Console.WriteLine($"[NE] bad request: {e.Message}");
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                }
            }
        });
    }

    public void Dispose() => listener.Close();

    /// <summary>Console commands: fail ROBOT CODE, clear ROBOT (its error and its task are forgotten), throttle N.</summary>
    public string Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (gate)
        {
            if (words[0] == "throttle" && words.Length == 2 && int.TryParse(words[1], out var n))
            {
                throttled = n;
                return $"the next {n} requests get 429";
            }
            var robot = robots.FirstOrDefault(r => words.Length > 1 && r.Name == words[1]);
            if (robot == null)
                return "unknown command or robot";
            if (words[0] == "fail" && words.Length == 3)
            {
                robot.ErrorCode = words[2];
                if (robot.Task != null)
                {
                    robot.Task.Status = "FAILED";
                    robot.Task.ErrorCode = words[2];
                    robot.Task = null;
                }
                return $"{robot.Name} reports {words[2]}";
            }
            if (words[0] == "clear")
            {
                robot.ErrorCode = null;
                if (robot.Task != null)
                    tasks.Remove(robot.Task.Id);
                robot.Task = null;
                return $"{robot.Name} is free";
            }
            return "unknown command";
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var method = ctx.Request.HttpMethod;
        var path = ctx.Request.Url.AbsolutePath.Trim('/');
        var body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        (int Status, JsonNode Data, string ErrorCode, string Message) answer;
        lock (gate)
        {
            requests.Add($"{method} {path} {body}");
            answer = Answer(method, path, body.Length > 0 ? JsonNode.Parse(body) : null, ctx.Request.Headers["Authorization"]);
        }
        Console.WriteLine($"[NE] {method} /{path} {body} -> {answer.Status} {answer.ErrorCode}");

        var errors = new JsonArray();
        if (answer.ErrorCode != null)
            errors.Add(new JsonObject { ["error_code"] = answer.ErrorCode, ["message"] = answer.Message });
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["data"] = answer.Data, ["errors"] = errors }.ToJsonString());
        ctx.Response.StatusCode = answer.Status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private (int, JsonNode, string, string) Answer(string method, string path, JsonNode body, string authorization)
    {
        if (throttled > 0)
        {
            throttled--;
            return (429, null, null, null);
        }
        CompleteFinishedTasks();

        if (method == "POST" && (path == "v1/auth/token" || path == "v1/auth/register"))
        {
            var customerId = (string)body?["customer_id"] ?? "";
            var credentials = $"{body?["api_key"]}:{body?["api_secret"]}";
            var known = customers.TryGetValue(customerId, out var registered);
            if (known && registered != credentials)
                return (401, null, null, null);
            if (path == "v1/auth/register")
            {
                customers[customerId] = credentials;
                return (200, null, null, null);
            }
            if (!known)
                return (200, null, "CUSTOMER_NOT_REGISTERED", $"Customer {customerId} is not registered");
            var token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return (200, new JsonObject { ["access_token"] = token, ["expires_in"] = 3600 }, null, null);
        }

        if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            return (401, null, null, null);

        if (method == "GET" && path == "v1/robots")
            return (200, new JsonArray(robots.Select(r => r.ToJson()).ToArray()), null, null);

        if (method == "GET" && path.StartsWith("v1/tasks/"))
        {
            return tasks.TryGetValue(path.Substring("v1/tasks/".Length), out var task)
                ? (200, task.ToJson(), null, null)
                : (200, null, "NO_SUCH_TASK_EXCEPTION", "No such task");
        }

        if (method == "POST" && path == "v1/tables/sync")
        {
            points.Clear();
            points.Add(WashingPoint);
            foreach (var table in body["sections"].AsArray().SelectMany(s => s["tables"].AsArray()))
                points.Add((string)table["id"]);
            return (200, new JsonObject { ["points"] = points.Count }, null, null);
        }

        if (method == "POST" && path == "v1/scenarios/qr-pay")
        {
            if (!tasks.TryGetValue((string)body?["task_id"] ?? "", out var task))
                return (200, null, "NO_SUCH_TASK_EXCEPTION", "No such task");
            Complete(task);
            return (200, task.ToJson(), null, null);
        }

        if (method == "POST" && path.StartsWith("v1/scenarios/") && Scenarios.Contains(path.Substring("v1/scenarios/".Length)))
        {
            var unknown = body["destination_points"].AsArray().Select(p => (string)p ?? "").FirstOrDefault(p => !points.Contains(p));
            if (unknown != null)
                return (200, null, "UNKNOWN_POINT", $"Unknown point: {unknown}");
            var robot = robots.FirstOrDefault(r => r.Task == null && r.ErrorCode == null);
            if (robot == null)
                return (200, null, "NO_FREE_ROBOT", "No free robot");
            var task = new RobotTask
            {
                Id = Guid.NewGuid().ToString("N"),
                Scenario = path.Substring("v1/scenarios/".Length),
                Robot = robot,
                Started = DateTime.UtcNow
            };
            tasks[task.Id] = robot.Task = task;
            return (200, new JsonObject { ["task_id"] = task.Id }, null, null);
        }

        return (404, null, null, null);
    }

    private void CompleteFinishedTasks()
    {
        foreach (var task in tasks.Values.Where(t => t.Status == "IN_PROCESS" && t.Scenario != "qr-scenario" && DateTime.UtcNow - t.Started >= TaskDuration).ToList())
            Complete(task);
    }

    private static void Complete(RobotTask task)
    {
        if (task.Status != "IN_PROCESS")
            return;
        task.Status = "COMPLETED";
        if (task.Robot.Task == task)
            task.Robot.Task = null;
    }

    private sealed class Robot
    {
        public int Id;
        public string Name;
        public RobotTask Task;
        public string ErrorCode;

        public JsonObject ToJson() => new JsonObject
        {
            ["id"] = Id,
            ["sn"] = $"NE-{Id:000}",
            ["alias"] = Name,
            ["model"] = "NE stand-in",
            ["status"] = ErrorCode != null ? "ERROR" : Task != null ? "BUSY" : "FREE",
            ["error_code"] = ErrorCode
        };
    }

    private sealed class RobotTask
    {
        public string Id;
        public string Scenario;
        public Robot Robot;
        public DateTime Started;
        public string Status = "IN_PROCESS";
        public string ErrorCode;

        public JsonObject ToJson() => new JsonObject
        {
            ["task_id"] = Id,
            ["status"] = Status,
            ["robot"] = Robot.ToJson(),
            ["error_code"] = ErrorCode
        };
    }
}
