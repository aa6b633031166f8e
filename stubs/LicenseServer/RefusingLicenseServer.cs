using System.Net;
using System.Text;

namespace Fensario.Stubs;

/// <summary>
/// STAND-IN for the licence server, which cannot be had here. It listens on this machine and
/// refuses every sync request (403), so LicenseSync's refusal path runs for real. It keeps no
/// state and never confirms a licence.
/// </summary>
public static class RefusingLicenseServer
{
    public const string Refusal = "refused: this is the licence-server stand-in";

    /// <summary>Starts listening on <paramref name="prefix"/> (e.g. http://127.0.0.1:8765/); dispose the listener to stop.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { break; }   // the listener was stopped
                var body = Encoding.UTF8.GetBytes(Refusal);
                ctx.Response.StatusCode = 403;
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
