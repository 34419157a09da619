using Newtonsoft.Json;
using RALVAVEX.Infrastructure.Enum;
using RALVAVEX.Interceptor.Client.Model;
using RALVAVEX.Root.Http.Base;
using System;
using System.IO;
using System.Reflection;
using Xunit;

// apollo.json, the token cache and Log.Logger are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches BaseClient's protected members.
    /// </summary>
    public class TestClient : BaseClient
    {
        public TestClient(Assembly asm = null) : base(asm ?? typeof(TestClient).Assembly) { }

        public static void WriteApollo(object settings)
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "apollo.json"), JsonConvert.SerializeObject(settings));
        }

        public new bool IsSuccess<T>(ApiResultModel<T> m) => base.IsSuccess(m);

        public string GetFullUrl(string actionName, string controllerName) => base.GetFullUrl(actionName, controllerName, ApiModule.Order);
    }
}
