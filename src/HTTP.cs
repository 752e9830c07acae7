/*
 * Wraps one process-wide HttpClient for the updater's JSON, byte and stream GETs. Every call first
 * makes sure a User-Agent carrying the entry assembly's informational version is set on the shared
 * client. JSON bodies are read with camel-case property names, and the JSON and byte paths throw
 * on a non-success status.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Plutonium.Updater.Core
{
    public class HTTP
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private static void EnsureDefaultHeaders()
        {
            // Adding only when empty keeps the product token from piling up on the shared client
            // across calls.
            if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PlutoniumUpdater", Utils.GetVersion()));
            }
        }

        public static async Task<T> GetJsonAsync<T>(string url)
        {
            EnsureDefaultHeaders();

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            // Any media type other than exactly application/json, or none, yields default, which is
            // null for reference types, instead of an error.
            if (response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return default;
            }
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }

        public static async Task<byte[]> GetBytesAsync(string url)
        {
            EnsureDefaultHeaders();

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        public static async Task DownloadAsync(string url, Stream destination)
        {
            EnsureDefaultHeaders();
            // Streams the body into the caller's stream without buffering it whole; the caller
            // owns the destination.
            using (var stream = await _httpClient.GetStreamAsync(url))
            {
                await stream.CopyToAsync(destination);
            }
        }
    }
}
