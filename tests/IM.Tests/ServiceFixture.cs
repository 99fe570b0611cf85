namespace IM.Tests
{
    using Newtonsoft.Json;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using VALRITO.Libraries.Api;
    using VALRITO.Models.Generic.Api.Collection_Json;
    using Xunit;

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The answer of one call to the update service.
    /// </summary>
    public class ApiResult
    {
        public HttpStatusCode Status { get; set; }
        public string Raw { get; set; }
        public ApiCollection Body { get; set; }

        public T Data<T>()
        {
            return Body.ToObject<T>();
        }
    }

    /// <summary>
    /// Starts the update service host under mono-service, as the README does, unless it already
    /// answers, and calls its operations over HTTP.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string ApiKey = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// The repository's folder, above the test assembly's bin/Debug/net48.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        public string BaseAddress { get; } = System.Environment.GetEnvironmentVariable("IM_SERVICE_ADDRESS") ?? "http://localhost:8733/IMUpdateService/";

        /// <summary>
        /// The folder of the running host, where its upload folder lies.
        /// </summary>
        public string ServiceFolder { get; }

        private readonly string _lockFile;
        private string _otherLockFile;
        private string _otherServiceAddress;

        public ServiceFixture()
        {
            ServiceFolder = System.Environment.GetEnvironmentVariable("IM_SERVICE_FOLDER") ?? Path.Combine(Root, "IM.Service.UpdateServiceHost", "bin", "Debug", "net48");
            if (new ApiConnectionManager(BaseAddress, ApiKey).IsAlive())
            {
                return;
            }

            _lockFile = Path.Combine(Path.GetTempPath(), "im-update-service-tests.lock");
            StartService(_lockFile, ServiceFolder, BaseAddress);
        }

        private static void StartService(string lockFile, string folder, string address)
        {
            File.Delete(lockFile);
            Process.Start(new ProcessStartInfo("mono-service", string.Format("-l:{0} -d:{1} IM.Service.UpdateServiceHost.exe", lockFile, folder)) { UseShellExecute = false }).WaitForExit();
            for (int i = 0; i < 120 && !new ApiConnectionManager(address, ApiKey).IsAlive(); i++)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// A second copy of the update service on its own port, for the operations that ask
        /// another service: Mono's WCF serves one HTTP request at a time, so a service cannot
        /// answer a call that it makes to itself.
        /// </summary>
        public string OtherServiceAddress()
        {
            if (_otherServiceAddress == null)
            {
                string folder = Path.Combine(Path.GetTempPath(), "im-update-service-other");
                Directory.CreateDirectory(folder);
                foreach (string file in Directory.GetFiles(ServiceFolder))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                }

                string config = Path.Combine(folder, "IM.Service.UpdateServiceHost.exe.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace("localhost:8733", "localhost:8738"));
                _otherServiceAddress = "http://localhost:8738/IMUpdateService/";
                _otherLockFile = Path.Combine(folder, "service.lock");
                StartService(_otherLockFile, folder, _otherServiceAddress);
            }

            return _otherServiceAddress;
        }

        /// <summary>
        /// A zip, in memory, of the entries given as pairs of name and text.
        /// </summary>
        public static byte[] Zip(params string[] namesAndContents)
        {
            using (var zip = new Ionic.Zip.ZipFile())
            using (var stream = new MemoryStream())
            {
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    zip.AddEntry(namesAndContents[i], Encoding.UTF8.GetBytes(namesAndContents[i + 1]));
                }

                zip.Save(stream);
                return stream.ToArray();
            }
        }

        public ApiResult Post(string operation, object body)
        {
            return Call("POST", operation, body);
        }

        public ApiResult Put(string operation, object body)
        {
            return Call("PUT", operation, body);
        }

        public ApiResult Get(string operation)
        {
            return Call("GET", operation, null);
        }

        public ApiResult Call(string method, string operation, object body, string apiKey = ApiKey)
        {
            var manager = new ApiConnectionManager(BaseAddress, apiKey);
            ApiResponse response = method == "GET" ? manager.GetAction(operation) : method == "PUT" ? manager.PutAction(operation, body) : manager.PostAction(operation, body);
            if (response.Body == null)
            {
                throw response.Exception;
            }

            return new ApiResult { Status = response.StatusCode, Raw = response.Body, Body = JsonConvert.DeserializeObject<ApiCollection>(response.Body) };
        }

        public void Dispose()
        {
            foreach (string lockFile in new[] { _lockFile, _otherLockFile })
            {
                if (lockFile != null && File.Exists(lockFile))
                {
                    Process.Start("kill", "-KILL " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                }
            }
        }
    }
}
