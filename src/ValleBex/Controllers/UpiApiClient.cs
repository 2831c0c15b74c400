/*
 * Sends a dynamic QR request over HTTP and builds the random correlation IDs used with it.
 * FetchDynamicQrAsync posts a prebuilt payload with correlation, source and scope headers and a
 * bearer token. Every outcome, whether success, an HTTP error status or an exception, is wrapped
 * in an ApiResponse instead of being thrown. GenerateTransactionId fills a buffer with a fixed
 * count of digits and letters from a secure random source and then shuffles the positions.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Security.Cryptography;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers
{
    public class UpiApiClient
    {
        public class ApiResponse<T>
        {
            /// <summary>
            /// Status reports success. Data holds the raw response body when one was read and stays
            /// default otherwise.
            /// </summary>
            public bool Status { get; set; }
            public string Message { get; set; }
            public T? Data { get; set; }

            public ApiResponse() { }

            public ApiResponse(bool status, string message, T? data = default)
            {
                Status = status;
                Message = message;
                Data = data;
            }
        }

        /// <summary>
        ///  Fetch Dynamic QR
        /// </summary>
        public static async Task<ApiResponse<string>> FetchDynamicQrAsync(string baseUrl, string bearerToken, string payload, string scope)
        {
            try
            {
                // A new 35-character ID is made on each call, so a repeated request carries a
                // different correlation ID.
                string correlationId = GenerateTransactionId(35);
                string source = Config.IdfcSource;
                using (HttpClient client = new HttpClient())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, baseUrl))
                {
                    request.Headers.Add("correlationId", correlationId);
                    request.Headers.Add("source", source);
                    request.Headers.Add("Scope", scope);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                    // A null payload is sent as an empty body. The body is encoded as UTF-8 text
                    // under an octet-stream content type.
                    request.Content = new StringContent(payload ?? string.Empty, System.Text.Encoding.UTF8, "application/octet-stream");
                    using (HttpResponseMessage response = await client.SendAsync(request))
                    {
                        string responseBody = await response.Content.ReadAsStringAsync();
                        // A non-success status still returns the body, so the caller can read the
                        // server's error detail.
                        if (response.IsSuccessStatusCode)
                            return new ApiResponse<string>(true, "Request successful", responseBody);
                        else
                            return new ApiResponse<string>(false, $"HTTP {(int)response.StatusCode} - {response.ReasonPhrase}", responseBody);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Exceptions produce Status false with Data null, so callers should check Status
                // before using Data.
                return new ApiResponse<string>(false, "HTTP error: " + ex.Message);
            }
            catch (Exception ex)
            {
                return new ApiResponse<string>(false, "Unexpected error: " + ex.Message);
            }
        }

        private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        private const string Numbers = "0123456789";
        public static string GenerateTransactionId(int length = 35)
        {
            if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be greater than zero.");

            // Ensure we can hit the target random distribution:
            // a third of the chars (round down) from Numbers, remainder from Letters.
            int numCount = length / 3; // floor
            // Example: length 35 gives 11 digits and 24 letters, while length 2 gives 0 digits and
            // 2 letters.
            int letCount = length - numCount; // remainder

            char[] buffer = new char[length];
            int idx = 0;

            using (var rng = RandomNumberGenerator.Create())
            {
                // Throughout the loop, idx + numCount + letCount equals length, so the output
                // always holds exactly the planned number of each kind.
                while (idx < length)
                {
                    byte[] one = new byte[1];
                    rng.GetBytes(one);

                    // Pick a pool at random so we never exceed budgets
                    bool pickNumber = (one[0] % 2 == 0);
                    rng.GetBytes(one); // a fresh byte picks the character, so every digit and letter can come

                    if (pickNumber && numCount > 0)
                    {
                        buffer[idx++] = Numbers[one[0] % Numbers.Length];
                        numCount--;
                    }
                    else if (!pickNumber && letCount > 0)
                    {
                        buffer[idx++] = Letters[one[0] % Letters.Length];
                        letCount--;
                    }

                    // If one pool is exhausted but more characters remain, finish with the other pool
                    if (numCount == 0 && idx < length)
                    {
                        // Once one count reaches zero, every remaining slot is filled from the
                        // other pool. This also ends the outer loop, including for length 1, where
                        // the digit count starts at zero.
                        while (idx < length)
                        {
                            rng.GetBytes(one);
                            buffer[idx++] = Letters[one[0] % Letters.Length];
                        }
                    }
                    else if (letCount == 0 && idx < length)
                    {
                        while (idx < length)
                        {
                            rng.GetBytes(one);
                            buffer[idx++] = Numbers[one[0] % Numbers.Length];
                        }
                    }
                }

                // Fisher–Yates shuffle to randomize positions
                return Shuffle(buffer);
            }
        }
        /// <summary>
        /// Reorders the buffer in place, so the characters added in one run by the fill-out phase
        /// do not stay grouped at the end.
        /// </summary>
        private static string Shuffle(char[] input)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                for (int i = input.Length - 1; i > 0; i--)
                {
                    byte[] rnd = new byte[1];
                    rng.GetBytes(rnd);
                    // Walking from the end down to index 1, each position swaps with a randomly
                    // chosen position from 0 through i.
                    int j = rnd[0] % (i + 1);

                    (input[i], input[j]) = (input[j], input[i]);
                }
                return new string(input);
            }
        }
    }
}
