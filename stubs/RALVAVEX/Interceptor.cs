// Stand-in for the maker's SDK (its config, model and enum parts), which no registry serves.
// GetApolloConfigFromNS stands in for the Apollo config centre, a server that can't be had here:
// it reads apollo.json in the application's base directory instead.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Newtonsoft.Json.Linq;
using RALVAVEX.Interceptor.Client.Model;
using System;
using System.IO;
using System.Reflection;

namespace RALVAVEX.Interceptor.Client.Extensions
{
    public static class RALVAVEXSdkExtensions
    {
        /// <summary>
        /// Reads apollo.json, shaped {"namespace": {"key": "value"}}, at each call; gives
        /// defaultValue where the file, the namespace or the key is missing.
        /// </summary>
        public static string GetApolloConfigFromNS(string namespaceName, string key, string defaultValue)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "apollo.json");
            if (!File.Exists(path))
                return defaultValue;
            JToken value = JObject.Parse(File.ReadAllText(path))[namespaceName]?[key];
            return value == null ? defaultValue : (string)value;
        }

        /// <summary>
        /// The URL of the HTTP request being handled, empty outside a request.
        /// </summary>
        public static string GetCurrentUrl()
        {
            HttpRequest request = new HttpContextAccessor().HttpContext?.Request;
            return request == null ? string.Empty : request.GetDisplayUrl();
        }

        public static SdkVersionModel GetNameAndVersion(this Assembly asm)
        {
            AssemblyName name = asm.GetName();
            return new SdkVersionModel { Name = name.Name, Version = name.Version?.ToString() };
        }
    }
}

namespace RALVAVEX.Interceptor.Client.Model
{
    public class SdkVersionModel
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }

    public class ApiResultModel<T>
    {
        public int Code { get; set; }
    }
}

namespace RALVAVEX.Infrastructure.Enum
{
    public enum ApiModule
    {
        Order
    }
}
