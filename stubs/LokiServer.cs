// Stand-in for Grafana Loki: takes the pushes that Serilog.Sinks.Grafana.Loki sends to
// POST /loki/api/v1/push on 127.0.0.1, prints each stream's labels and lines, and keeps them for a test.
using System.Net;
using System.Text.Json;

namespace ChemistryService.Stubs
{
    public sealed class LokiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<(Dictionary<string, string> Labels, string Line)> _lines = new();

        public LokiServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = ServeAsync();
        }

        public void Dispose() => _listener.Close();

        /// <summary>A copy of the log lines received so far, each with its stream's labels.</summary>
        public List<(Dictionary<string, string> Labels, string Line)> Lines()
        {
            lock (_lines)
            {
                return _lines.ToList();
            }
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
                {
                    return;
                }

                using (context.Response)
                {
                    // Only this JSON push route answers. Real Loki also accepts protobuf pushes,
                    // which this parser cannot read, and serves queries, readiness and other
                    // routes, which give 404 here.
                    if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/loki/api/v1/push")
                    {
                        context.Response.StatusCode = 404;
                        continue;
                    }

                    // {"streams":[{"stream":{label:value,...},"values":[["<unix ns>","<line>"],...]},...]}
                    using var push = await JsonDocument.ParseAsync(context.Request.InputStream);
                    foreach (var stream in push.RootElement.GetProperty("streams").EnumerateArray())
                    {
                        var labels = stream.GetProperty("stream").EnumerateObject().ToDictionary(label => label.Name, label => label.Value.GetString() ?? string.Empty);
                        foreach (var value in stream.GetProperty("values").EnumerateArray())
                        {
                            // The timestamp in value[0] is dropped, where Loki stores it with the
                            // line.
                            string line = value[1].GetString() ?? string.Empty;
                            Console.WriteLine("Loki {{{0}}} {1}", string.Join(", ", labels.Select(label => $"{label.Key}=\"{label.Value}\"")), line);
                            lock (_lines)
                            {
                                _lines.Add((labels, line));
                            }
                        }
                    }
                    context.Response.StatusCode = 204;
                }
            }
        }
    }
}
