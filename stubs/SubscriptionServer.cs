// Stand-in for the game's subscription server: HttpListener on 127.0.0.1 answering {"d": day number, "r": seconds to the
// next day} from the clock (UTC days since 1970-01-01). Start it with `dotnet run --project host -- subscription-server`.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Answers every request, whatever its path or method, from the clock: 90000 seconds past the epoch
/// gives {"d": 1, "r": 82800}. Start serves on a background task until Dispose.
/// </summary>
public sealed class SubscriptionServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly Func<DateTime> clock;

    public SubscriptionServer(int port, Func<DateTime> clock = null)
    {
        this.clock = clock ?? (() => DateTime.UtcNow);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public void Start()
    {
        listener.Start();
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return;
            }
            var seconds = (long)Math.Floor((clock() - DateTime.UnixEpoch).TotalSeconds);
            long day = seconds / 86400;
            byte[] body = Encoding.UTF8.GetBytes("{\"d\": " + day + ", \"r\": " + ((day + 1) * 86400 - seconds) + "}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        if (listener.IsListening) listener.Stop();
        listener.Close();
    }
}
