// Stand-in for the game's online scoreboard server: keeps each player's best run in memory and
// answers with the rankings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

public sealed class ScoreServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    // Each uid's name, best (lowest) time in ms and best (highest) speed in km/h.
    private readonly Dictionary<int, Best> best = new Dictionary<int, Best>();

    /// <summary>Listens on a loopback prefix such as http://127.0.0.1:5000/.</summary>
    public ScoreServer(string prefix)
    {
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(Serve);
    }

    public void Dispose() => listener.Close();

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            var (status, answer) = context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/scores"
                ? Submit(JsonSerializer.Deserialize<Submission>(new StreamReader(context.Request.InputStream).ReadToEnd()))
                : (404, "");
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private (int, string) Submit(Submission run)
    {
        lock (best)
        {
            if (run.name == null || !Regex.IsMatch(run.name, "^[A-Z]{3}$"))
            {
                return (400, "invalid name");
            }
            if (best.Any(b => b.Key != run.uid && b.Value.Name == run.name))
            {
                return (409, "name taken");
            }
            var old = best.GetValueOrDefault(run.uid, new Best(run.name, run.time, run.speed));
            best[run.uid] = new Best(run.name, Math.Min(old.Time, run.time), Math.Max(old.Speed, run.speed));
            var time = Rows(best.OrderBy(b => b.Value.Time), run.uid, b => b.Time);
            var speed = Rows(best.OrderByDescending(b => b.Value.Speed), run.uid, b => b.Speed);
            return (200, JsonSerializer.Serialize(new { time, speed }));
        }
    }

    /// <summary>The first three rows with zero-based ranks, and the sender's own where it stands below them.</summary>
    private static object[] Rows(IEnumerable<KeyValuePair<int, Best>> ranked, int uid, Func<Best, object> value) =>
        ranked.Select((b, rank) => (b, rank))
            .Where(r => r.rank < 3 || r.b.Key == uid)
            .Select(r => (object)new { r.rank, name = r.b.Value.Name, value = value(r.b.Value) })
            .ToArray();

    private record Best(string Name, long Time, float Speed);

    // Field names follow the JSON that the game sends.
    private record Submission(string key, int uid, string name, long time, float speed);
}
