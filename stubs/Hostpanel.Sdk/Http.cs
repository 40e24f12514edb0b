// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the plug-in calls, written from its callers.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Why a plug-in's HTTP exchange did not deliver an answer.</summary>
public enum PluginHttpFault
{
    TooLarge,
    ForeignAddress,
    TimedOut,
    Unreachable,
}

public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP exchange failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>HTTP exchanges bounded in time, on the clock it was built with, and in size.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct) =>
        BoundedAsync(timeout, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>The answer's body, refused as TooLarge past <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct) =>
        BoundedAsync(timeout, ct, async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var body = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = await stream.ReadAsync(buffer, token)) > 0;)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        });

    /// <summary>ForeignAddress unless the request that got this answer went to the address's scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null || Uri.Compare(final, address, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.ForeignAddress);
        }
    }

    private async Task<T> BoundedAsync<T>(TimeSpan timeout, CancellationToken ct, Func<CancellationToken, Task<T>> run)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await run(linked.Token);
        }
        catch (OperationCanceledException) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (HttpRequestException e)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, e);
        }
    }
}
