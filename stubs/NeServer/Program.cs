// Stand-in for the NE robot server: starts RobotServer on 127.0.0.1 and takes console commands.
// Usage: NeServer [--port 5080] [--task-seconds 5] ROBOT...
using System;
using System.Collections.Generic;
using NeServer;

var port = 5080;
var taskSeconds = 5;
var robots = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--task-seconds") taskSeconds = int.Parse(args[++i]);
    else robots.Add(args[i]);
}

using var server = new RobotServer(port, robots) { TaskDuration = TimeSpan.FromSeconds(taskSeconds) };
server.Start();
Console.WriteLine($"NE stand-in on http://127.0.0.1:{port}/ robots: {string.Join(", ", robots)}");
Console.WriteLine("Commands: fail ROBOT CODE | clear ROBOT | throttle N | quit");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    if (line.Trim().Length > 0)
        Console.WriteLine(server.Command(line));
