// Example host of the service libraries: the Mvc middlewares in front of a health check and one
// endpoint, and a Peldera.Infra module whose worker sends a metric at its interval.
// Start: dotnet run --project examples/ServiceHost -- --urls http://127.0.0.1:5090
using System;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Autofac.Extensions;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.Autofac;

LogManager.Initialize(new ExtendedLoggerFactory(new CustomLoggerConfiguration
{
    Pretty = true,
    EnableStdout = true,
    LogEventLevel = "Information",
    LogFileLocation = System.IO.Path.Combine(AppContext.BaseDirectory, "logs")
}, null));

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterMicroserviceCommunication();
    container.RegisterExtendedLoggerModule();
});
builder.Services.AddMicroserviceCommunication();

var app = builder.Build();
app.UseMicroserviceCommunicationMiddlewares();
app.MapGet("/health", () => "Healthy");
app.MapGet("/greeting", (string name, IExtendedLogger logger) =>
{
    if (string.IsNullOrWhiteSpace(name))
    {
        throw new ArgumentException("A name is required");
    }

    logger.Info($"Greeting {name}");
    return $"Hello, {name}";
});

var module = new HeartbeatModule(new HeartbeatWorker(new MetricClient(), TimeSpan.FromSeconds(1)));
module.RegisterCancellationToken(app.Lifetime.ApplicationStopping);
await module.StartAsync();
module.StartTasks();
await app.RunAsync();
await module.StopAsync();

/// <summary>
/// A module that runs its worker at the worker's interval until the host stops.
/// </summary>
internal sealed class HeartbeatModule : Peldera.Infra.Module
{
    public HeartbeatModule(IRecurrentWorker worker)
    {
        RegisterPeriodicTask(worker.WorkAsync, worker.WorkInterval);
    }
}

/// <summary>
/// Counts one heartbeat of the service at each run.
/// </summary>
internal sealed class HeartbeatWorker : RecurrentWorkerBase
{
    private readonly IMetricClient _metricClient;

    public HeartbeatWorker(IMetricClient metricClient, TimeSpan workInterval) : base(workInterval)
    {
        _metricClient = metricClient;
    }

    public override Task WorkAsync() => _metricClient.SendCountMetric("service-host", "Heartbeat");
}
