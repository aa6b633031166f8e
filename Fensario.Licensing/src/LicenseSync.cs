/*
 * Sends a quota key's local usage count to the licence server's /sync endpoint as JSON and turns
 * every outcome into a SyncResult. It returns Off when no server is set, the server's counts on
 * success, and an unreached result carrying the status and body or the exception message
 * otherwise.
 */
using System.Net.Http.Json;

namespace Fensario.Licensing;

/// <summary>
/// Kvotali kalit sanog‘ini serverga yuboradi: kalit belgisi va mahalliy sarflangan son.
/// Javob bo‘lmasa yoki server rad etsa — <c>Reached = false</c>, sababi Detail’da; hech qachon otmaydi.
/// </summary>
public sealed class LicenseSync(string machineKey, string appVersion)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task<SyncResult> PushAsync(string keyTag, int used, CancellationToken ct = default)
    {
        if (ServerConfig.Url is not { } url) return SyncResult.Off;
        try
        {
            // TrimEnd keeps a single slash before /sync whether or not the configured address ends
            // with one.
            using var resp = await Http.PostAsJsonAsync(url.TrimEnd('/') + "/sync",
                new SyncRequest(machineKey, appVersion, keyTag, used), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var why = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A refusal keeps its status code and body as detail, e.g. "403: " followed by the
                // server's text.
                return new SyncResult(false, null, null, 0, $"{(int)resp.StatusCode}: {why}");
            }
            var answer = await resp.Content.ReadFromJsonAsync<SyncAnswer>(ct).ConfigureAwait(false);
            return new SyncResult(true, answer?.Used, answer?.Docs, answer?.Machines ?? 0);
        }
        catch (Exception e)
        {
            // Cancellation through ct and the 15-second client timeout both land here as
            // exceptions, so callers get a result rather than a throw.
            return new SyncResult(false, null, null, 0, e.Message);
        }
    }

    private sealed record SyncRequest(string Machine, string Version, string Tag, int Used);

    private sealed record SyncAnswer(int? Used, int? Docs, int Machines);
}
