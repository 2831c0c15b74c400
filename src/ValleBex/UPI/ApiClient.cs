/*
 * Wraps HTTP POST calls in a result object. The three public methods differ only in the content
 * type they pass to one shared sender. That sender builds the request, adds an optional bearer
 * header and sends through a single static HttpClient. It then turns the outcome, including any
 * thrown exception, into an ApiResponse rather than letting it propagate.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ApiClient
{
    /// <summary>
    /// Declares nothing beyond a constructor that forwards to
    /// ValleBex.Controllers.UpiApiClient.ApiResponse&lt;T&gt;, so callers in this namespace get the
    /// base type's members under this name.
    /// </summary>
    public class ApiResponse<T> : ValleBex.Controllers.UpiApiClient.ApiResponse<T>
    {
        public ApiResponse(bool status, string message, T data = default) : base(status, message, data) { }
    }

    /// <summary>
    /// Posts a request body to a bank URL and hands back the reply text in Data; Status is true on a
    /// success status code. The optional token goes out as a bearer token when it is not empty.
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// One client serves every call so connections are reused. Per-call headers therefore go on
        /// each HttpRequestMessage, not on DefaultRequestHeaders, which concurrent calls would
        /// share.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static Task<ApiResponse<string>> PostJsonAsync(string url, string body, string token = "")
        {
            return PostAsync(url, body, "application/json", token);
        }

        public static Task<ApiResponse<string>> PostJsonXMLNew(string url, string body, string token = "")
        {
            return PostAsync(url, body, "application/xml", token);
        }

        /// <summary>
        /// Identical to PostJsonXMLNew; both send the body as application/xml.
        /// </summary>
        public static Task<ApiResponse<string>> PostJsonAsyncXml(string url, string body, string token = "")
        {
            return PostAsync(url, body, "application/xml", token);
        }

        private static async Task<ApiResponse<string>> PostAsync(string url, string body, string mediaType, string token)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // A null body goes out as empty content; with an encoding given, StringContent
                    // sets Content-Type to the media type plus charset=utf-8.
                    request.Content = new StringContent(body ?? string.Empty, Encoding.UTF8, mediaType);
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        // The body is read before the status check so that a failing reply still
                        // reaches the caller in Data, with Message such as "HTTP 500 - Internal
                        // Server Error".
                        string responseBody = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                            return new ApiResponse<string>(true, "Request successful", responseBody);
                        return new ApiResponse<string>(false, $"HTTP {(int)response.StatusCode} - {response.ReasonPhrase}", responseBody);
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed URLs, network failures and timeouts all end here as a false result
                // with Data left at its default, so callers must test Status instead of catching.
                return new ApiResponse<string>(false, "HTTP error: " + ex.Message);
            }
        }
    }
}
