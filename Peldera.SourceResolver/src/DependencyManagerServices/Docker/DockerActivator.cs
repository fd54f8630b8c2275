/*
 * Reads a Docker container file's text for each manifest-resolving configuration that arrives on
 * an input port, and hands the result to an output port. Init must be called first so that
 * incoming payloads are subscribed to. Each payload is handled inside a logging span, where
 * PrepareDockerResolution turns the configuration into an optional string.
 */
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Model.Internal;
using Peldera.SourceResolver.Pipeline.Common;
using Peldera.SourceResolver.Pipeline.Common.Diagnostics;
using Peldera.SourceResolver.Pipeline.Common.Extensions;

namespace Peldera.SourceResolver.DependencyManagerServices.Docker;

/// <summary>
/// Docker dependency-manager services activator for <see cref="DockerResolution"/> execution
/// </summary>
public sealed class DockerActivator<TContext> :
    IPipelineStep<ManifestResolvingConfiguration, TContext> where TContext : IScanContext
{
    private readonly IOutputPort<string, TContext> _outputPort;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// Create new instance of <see cref="DockerActivator{TContext}"/> class
    /// </summary>
    public DockerActivator(IOutputPort<string, TContext> outputPort, IExtendedLogger logger)
    {
        _outputPort = outputPort;
        _logger = logger;
    }

    /// <summary>
    /// Subscribe to input port
    /// </summary>
    public Task Init(IInputPort<ManifestResolvingConfiguration, TContext> inputPort)
    {
        return inputPort.SubscribeAsync(HandleInputPayload);
    }

    private Task HandleInputPayload(IContextualPayload<ManifestResolvingConfiguration, TContext> payload)
    {
        return _logger.CaptureSpan(nameof(DockerActivator<TContext>),
            () => _outputPort.SendAsync(payload.Process<string>(PrepareDockerResolution)));
    }

    /// <summary>
    /// Prepare information required for execution of docker dependency-manager services
    /// </summary>
    private OptionalValue<string> PrepareDockerResolution(ManifestResolvingConfiguration value, TContext context)
    {
        // These context updates run before the filter below, so ignored or non-Docker
        // configurations still get their manifest file recorded and a nested scope created.
        context.AddManifestFile(value.ManifestFileRelativePath, DockerResolution.ManifestFileContextKey);
        context.CreateNewNestedScope("DockerResolution");
        // Any one of these conditions is enough to return Ignored without reading a file.
        if (value.ResolveOptions is not IDockerResolveOptions || value.IsIgnored ||
            value.ResolveOptions.DependencyType != DependencyType.DOCKER)
        {
            return OptionalValue<string>.Ignored;
        }

        // The cast cannot fail here, because the type check above already returned for any other
        // options type.
        return File.ReadAllText(((IDockerResolveOptions)value.ResolveOptions).ContainerFile).AsOptional();
    }
}
