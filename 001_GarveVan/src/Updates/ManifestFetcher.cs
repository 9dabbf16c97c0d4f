/*
 * Downloads the manifest text through one shared HttpClient that has a 10-second timeout and a
 * fixed User-Agent. FetchAsync returns the response body on a success status. It wraps network
 * errors, error statuses, timeouts and any other failure in ManifestFetchException, but a
 * cancellation requested by the caller propagates unchanged.
 */
using System.Net.Http;

namespace GarveVan.Updates;

/// <summary>
/// Scarica il manifest <c>features.xml</c> dal server Norviren
/// tramite un <see cref="HttpClient"/> statico.
/// </summary>
internal static class ManifestFetcher
{
    private static readonly HttpClient _http;

    static ManifestFetcher()
    {
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        _http.DefaultRequestHeaders.Add("User-Agent", "GarveVan/1.0");
    }

    /// <summary>Scarica il contenuto del manifest come stringa XML.</summary>
    internal static async Task<string> FetchAsync(string url, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            // A non-success status throws HttpRequestException here, which the first handler
            // wraps.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new ManifestFetchException($"Errore di rete durante il download del manifest da {url}: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. This filter separates
            // it from the caller's token, which falls to the next clause and is rethrown.
            throw new ManifestFetchException($"Timeout durante il download del manifest da {url}.", ex);
        }
        catch (TaskCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ManifestFetchException($"Errore inatteso durante il download del manifest: {ex.Message}", ex);
        }
    }
}

/// <summary>Eccezione per errori di rete/timeout durante il download del manifest.</summary>
internal sealed class ManifestFetchException : Exception
{
    public ManifestFetchException(string message) : base(message) { }
    public ManifestFetchException(string message, Exception inner) : base(message, inner) { }
}
