/*
 * Builds and runs a generic host that logs through Serilog, can run as a Windows service, and
 * hosts two TCP background workers. Main builds the host from CreateHostBuilder and blocks in Run
 * until shutdown. Logging is set up in the UseSerilog callback from application configuration and
 * registered services. A Loki sink is added only when the Serilog:EnableLoki setting is true.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Exceptions;
using Serilog.Sinks.Grafana.Loki;

namespace ChemistryService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseSerilog((context, services, configuration) =>
                {
                    // Settings are read from configuration first. Enrichers then add exception
                    // details, log context properties and the machine name to each event.
                    configuration
                        .ReadFrom.Configuration(context.Configuration)
                        .Enrich.WithExceptionDetails()
                        .ReadFrom.Services(services)
                        .Enrich.FromLogContext()
                        .Enrich.WithMachineName();

                    // Lokiログ出力の設定
                    bool enableLoki = context.Configuration.GetValue<bool>("Serilog:EnableLoki", false);
                    // The flag defaults to false, so without the setting no Loki sink is added.
                    if (enableLoki)
                    {
                        var labels = new List<LokiLabel>
                        {
                            new LokiLabel { Key = "app", Value = "chemistry-service" },
                            new LokiLabel { Key = "machine_name", Value = System.Environment.MachineName }
                        };

                        // 設定ファイルからカスタムラベルを取得して追加
                        var lokiLabels = context.Configuration.GetSection("Serilog:LokiLabels");
                        if (lokiLabels.Exists())
                        {
                            // Each child of Serilog:LokiLabels becomes a label with its key and
                            // value, appended after the two fixed labels, so a child env=prod
                            // gives a third label.
                            foreach (var label in lokiLabels.GetChildren())
                            {
                                labels.Add(new LokiLabel { Key = label.Key, Value = label.Value! });
                            }
                        }

                        // A missing URL falls back to a local default. Only Information and higher
                        // levels reach Loki, posted in batches of up to 1000 events.
                        configuration.WriteTo.GrafanaLoki(
                            context.Configuration["Serilog:LokiUrl"] ?? "http://localhost:3100",
                            labels,
                            credentials: new LokiCredentials
                            {
                                Login = context.Configuration["Serilog:LokiCredentials:Login"] ?? string.Empty,
                                Password = context.Configuration["Serilog:LokiCredentials:Password"] ?? string.Empty
                            },
                            restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                            batchPostingLimit: 1000
                        );
                    }
                })
                .UseWindowsService() // Windows サービスとして実行
               .ConfigureServices((hostContext, services) =>
               {
                   // The host starts its hosted services in registration order, and both workers
                   // run for the host's lifetime.
                   services.AddHostedService<TCPWorkerMultipleMessages>();
                   services.AddHostedService<XRayTCPWorkerMultipleMessages>();
               });
        }
    }
}
