// Stand-in for System.Net.Http.WinHttpHandler (the .NET package that sends HTTP through Windows'
// WinHTTP, winhttp.dll), which can't run here: Mono on Linux has no winhttp.dll. Microsoft.Graph
// (Microsoft.Graph.Core's GraphClientFactory) and Microsoft.Kiota.Http.HttpClientLibrary build
// their .NET Framework HTTP pipeline on `new WinHttpHandler { ... }`, so every Graph request fails
// under Mono with DllNotFoundException: winhttp.dll. Same assembly name, version and public key as
// the package's (public-signed, key in public.snk), so those libraries bind to it unchanged; only
// the members they call, sending through Mono's own HttpClientHandler.
using System.Net;
using System.Threading;
using System.Threading.Tasks;

[assembly: System.Reflection.AssemblyVersion("8.0.0.3")]

namespace System.Net.Http
{
    public enum WindowsProxyUsePolicy
    {
        DoNotUseProxy = 0,
        UseWinHttpProxy = 1,
        UseWinInetProxy = 2,
        UseCustomProxy = 3,
    }

    public class WinHttpHandler : HttpMessageHandler
    {
        private readonly HttpClientHandler _inner = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        private HttpMessageInvoker _invoker;

        public IWebProxy Proxy { get; set; }
        public WindowsProxyUsePolicy WindowsProxyUsePolicy { get; set; } = WindowsProxyUsePolicy.UseWinHttpProxy;
        public DecompressionMethods AutomaticDecompression { get; set; } = DecompressionMethods.None;
        public TimeSpan SendTimeout { get; set; } = Timeout.InfiniteTimeSpan;
        public TimeSpan ReceiveHeadersTimeout { get; set; } = Timeout.InfiniteTimeSpan;
        public TimeSpan ReceiveDataTimeout { get; set; } = Timeout.InfiniteTimeSpan;
        public bool EnableMultipleHttp2Connections { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (_invoker == null)
            {
                // WinHTTP's policies in Mono's terms: the given proxy, the machine's default, or none.
                _inner.AutomaticDecompression = AutomaticDecompression;
                _inner.UseProxy = WindowsProxyUsePolicy != WindowsProxyUsePolicy.DoNotUseProxy;
                if (WindowsProxyUsePolicy == WindowsProxyUsePolicy.UseCustomProxy && Proxy != null)
                {
                    _inner.Proxy = Proxy;
                }
                _invoker = new HttpMessageInvoker(_inner, false);
            }
            return _invoker.SendAsync(request, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
