// Stand-in for the maker's SDK (its HTTP part), which no registry serves: one client that does real
// HTTP with System.Net.Http.HttpClient. Shipping call logs to Aliyun's cloud log service is a
// service that can't be had and is not rebuilt: CreateAliyunLogClient gives the same plain client.
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using RALVAVEX.Net.Http.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALVAVEX.Net.Http
{
    public enum HttpContentType
    {
        Form,
        ApplicationJson
    }

    public class HeaderParameter
    {
        public HeaderParameter(HttpContentType contentType)
        {
            ContentType = contentType;
        }

        public HttpContentType ContentType { get; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }

    public class SdkVersion
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }

    public class RALVAVEXHttpResponse
    {
        /// <summary>
        /// The response text, whatever the status.
        /// </summary>
        public string Content { get; set; }
    }

    public class RALVAVEXHttpResponse<T> : RALVAVEXHttpResponse
    {
        /// <summary>
        /// The content deserialized to T, null when the content is empty.
        /// </summary>
        public T Body { get; set; }
    }

    public interface IHttpClient
    {
        RALVAVEXHttpResponse<T> Post<D, T>(string url, D body, HeaderParameter header, int timeout);

        Task<RALVAVEXHttpResponse<T>> PostAsync<D, T>(string url, D body, HeaderParameter header, int timeout);

        RALVAVEXHttpResponse Post<D>(string url, D body, HeaderParameter header, int timeout);

        Task<RALVAVEXHttpResponse> PostAsync<D>(string url, D body, HeaderParameter header, int timeout);

        RALVAVEXHttpResponse<T> Get<T>(string url, Dictionary<string, object> query, HeaderParameter header, int timeout);

        Task<RALVAVEXHttpResponse<T>> GetAsync<T>(string url, Dictionary<string, object> query, HeaderParameter header, int timeout);

        Task<RALVAVEXHttpResponse> GetAsync(string url, Dictionary<string, object> query, HeaderParameter header, int timeout);
    }

    public static class RALVAVEXHttp
    {
        public static IHttpClient Default { get; } = new RALVAVEXHttpClient();

        public static IHttpClient CreateAliyunLogClient(SdkVersion sdkVersion)
        {
            return Default;
        }
    }

    public class RALVAVEXHttpClient : IHttpClient
    {
        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public RALVAVEXHttpResponse<T> Post<D, T>(string url, D body, HeaderParameter header, int timeout)
        {
            return PostAsync<D, T>(url, body, header, timeout).GetAwaiter().GetResult();
        }

        public async Task<RALVAVEXHttpResponse<T>> PostAsync<D, T>(string url, D body, HeaderParameter header, int timeout)
        {
            return Typed<T>(await PostAsync(url, body, header, timeout).ConfigureAwait(false));
        }

        public RALVAVEXHttpResponse Post<D>(string url, D body, HeaderParameter header, int timeout)
        {
            return PostAsync(url, body, header, timeout).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The body goes as JSON for ApplicationJson, and as name=value form fields otherwise.
        /// </summary>
        public Task<RALVAVEXHttpResponse> PostAsync<D>(string url, D body, HeaderParameter header, int timeout)
        {
            HttpContent content = header.ContentType == HttpContentType.ApplicationJson
                ? new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                : new FormUrlEncodedContent(body.ToKeyValuePairs());
            return SendAsync(HttpMethod.Post, url, content, header, timeout);
        }

        public RALVAVEXHttpResponse<T> Get<T>(string url, Dictionary<string, object> query, HeaderParameter header, int timeout)
        {
            return GetAsync<T>(url, query, header, timeout).GetAwaiter().GetResult();
        }

        public async Task<RALVAVEXHttpResponse<T>> GetAsync<T>(string url, Dictionary<string, object> query, HeaderParameter header, int timeout)
        {
            return Typed<T>(await GetAsync(url, query, header, timeout).ConfigureAwait(false));
        }

        public Task<RALVAVEXHttpResponse> GetAsync(string url, Dictionary<string, object> query, HeaderParameter header, int timeout)
        {
            return SendAsync(HttpMethod.Get, QueryHelpers.AddQueryString(url, query.ToKeyValuePairs()), null, header, timeout);
        }

        private static RALVAVEXHttpResponse<T> Typed<T>(RALVAVEXHttpResponse response)
        {
            return new RALVAVEXHttpResponse<T>
            {
                Content = response.Content,
                Body = string.IsNullOrEmpty(response.Content) ? default : JsonConvert.DeserializeObject<T>(response.Content)
            };
        }

        /// <summary>
        /// Sends every header entry and gives up after timeout seconds; an error status is still
        /// returned with what the server sent.
        /// </summary>
        private static async Task<RALVAVEXHttpResponse> SendAsync(HttpMethod method, string url, HttpContent content, HeaderParameter header, int timeout)
        {
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
            {
                foreach (var item in header.Headers)
                    request.Headers.TryAddWithoutValidation(item.Key, item.Value);
                using (var response = await _client.SendAsync(request, cancel.Token).ConfigureAwait(false))
                {
                    return new RALVAVEXHttpResponse { Content = await response.Content.ReadAsStringAsync(cancel.Token).ConfigureAwait(false) };
                }
            }
        }
    }
}

namespace RALVAVEX.Net.Http.Extensions
{
    public static class HttpExtensions
    {
        /// <summary>
        /// A dictionary's entries, or an object's public properties, as name/value pairs; none for null.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ToKeyValuePairs(this object obj)
        {
            if (obj is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                    yield return new KeyValuePair<string, string>(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
            }
            else if (obj != null)
            {
                foreach (var property in obj.GetType().GetProperties())
                    yield return new KeyValuePair<string, string>(property.Name, Convert.ToString(property.GetValue(obj), CultureInfo.InvariantCulture));
            }
        }
    }
}
