using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using TalsaTia.APIClient;

namespace TalsaTia.Tests
{
    /// <summary>
    /// Starts the built API stand-in (stubs/ApiServer) on a free loopback port, waits until it answers,
    /// and kills it when the tests that share it are done.
    /// </summary>
    public sealed class ApiServerFixture : IDisposable
    {
        readonly Process _server;

        public string BaseUrl { get; }

        public ApiServerFixture()
        {
            // Binding port 0 lets the OS choose a free port; the listener is stopped at once so
            // the child server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var dll = typeof(ApiServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ApiServerDll").Value;
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            _server = Process.Start(new ProcessStartInfo(dotnet, $"\"{dll}\" --urls http://127.0.0.1:{port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Both redirected streams are read and dropped, so the child never stalls writing into
            // a full pipe.
            _server.OutputDataReceived += (s, e) => { };
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();

            BaseUrl = $"http://127.0.0.1:{port}/wp-json/clinicreviews/v1";
            using (var http = new HttpClient())
            {
                // Retries every 100 ms while the process runs; after 300 failures (about 30 s), or
                // once it has exited, the filter fails and the exception leaves the constructor.
                // Any HTTP response, error status included, counts as up, since GetAsync throws
                // only when no answer arrives.
                for (var i = 0; ; i++)
                {
                    try
                    {
                        http.GetAsync(BaseUrl + "/issues").Result.Dispose();
                        break;
                    }
                    catch (AggregateException) when (i < 300 && !_server.HasExited)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        /// <summary>
        /// A client of its own, pointed at this server.
        /// </summary>
        public Api NewApi()
        {
            var api = new Api();
            api.SetBaseUrl(BaseUrl);
            return api;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not only the dotnet host.
            _server.Kill(true);
            _server.Dispose();
        }
    }
}
