using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public interface IInputPort<out T, TContext> where TContext : IScanContext
    {
        IDisposable Subscribe(Func<IContextualPayload<T, TContext>, Task> inputHandler);
    }

    public interface IOutputPort<T, TContext> where TContext : IScanContext
    {
        Task SendAsync(IContextualPayload<T, TContext> payload);
    }

    /// <summary>
    /// Marker of every pipeline step, under which steps are keyed in the container.
    /// </summary>
    public interface IPipelineStep
    {
    }

    /// <summary>
    /// Init is where a step subscribes to its input port.
    /// </summary>
    public interface IPipelineStep<in TInput, TContext> : IPipelineStep where TContext : IScanContext
    {
        Task Init(IInputPort<TInput, TContext> inputPort);
    }

    /// <summary>
    /// A step that takes the whole collection of items aggregated for a scan.
    /// </summary>
    public interface IAggregationPipelineStep<TInItem, TContext> : IPipelineStep<ICollection<TInItem>, TContext>
        where TContext : IScanContext
    {
    }

    /// <summary>
    /// Joins the output of one step to the input of the steps after it.
    /// </summary>
    public interface IConnector<T, TContext> : IInputPort<T, TContext>, IOutputPort<T, TContext>
        where TContext : IScanContext
    {
    }

    /// <summary>
    /// Marker of the values kept in the scan context.
    /// </summary>
    public interface IPipelineContextValue
    {
    }

    public interface IContextualPayloadFactory<TContext>
        where TContext : IScanContext
    {
        IContextualPayload<TOut, TContext> Create<TOut>(TOut value);
    }

    public interface IContextualPayload<out T, TContext> : IContextualPayloadFactory<TContext>
        where TContext : IScanContext
    {
        TContext Context { get; }

        /// <summary>
        /// Ignored payloads are passed along but skipped by the default Successful processing.
        /// </summary>
        bool IsIgnored { get; }

        /// <summary>
        /// Defaults to Successful, so ignored and faulty payloads are passed through without
        /// calling the processor.
        /// </summary>
        IContextualPayload<TOut, TContext> Process<TOut>(
            ContextualPayloadProcessor<T, TContext, TOut> processor,
            ProcessOptions processOptions = ProcessOptions.Successful);

        Task<IContextualPayload<TOut, TContext>> ProcessAsync<TOut>(
            AsyncContextualPayloadProcessor<T, TContext, TOut> processor,
            ProcessOptions processOptions = ProcessOptions.Successful);

        /// <summary>
        /// Handles the payload value if it is vaild (not faulty).
        /// </summary>
        /// <returns><see langword="true"/> if there is a value and it has been handled,
        /// <see langword="false"/> if there is no value</returns>
        bool HandleValue(ContextualPayloadValueHandler<T, TContext> handler);
        /// <summary>
        /// Handles the payload error. Will be called even when the payload is faulty (is abort or error).
        /// </summary>
        /// <returns><see langword="true"/> if there is an error and it has been handled,
        /// <see langword="false"/> if there is no error</returns>
        bool HandleError(ContextualPayloadErrorHandler<TContext> errorHandler);
    }

    public interface IScanContext
    {
        string ProjectPath { get; }

        Guid ScanId { get; }
        
        T GetOrAddContextValue<T>(string key, Func<T> valueFactory);

        T GetContextValue<T>(string key);

        IEnumerable<KeyValuePair<string, object>> GetContextValues();

        T AddOrUpdateContextValue<T>(string key, Func<T> valueFactory,
            Func<T, T> updateFactory);
    }

    public delegate void ContextualPayloadValueHandler<in T, in TContext>(T value, TContext context);
    
    public delegate void ContextualPayloadErrorHandler<in TContext>(ScanPipelineException error, TContext context);
    
    public delegate OptionalValue<TOut> ContextualPayloadProcessor<in T, in TContext, TOut>(T value, TContext context);

    public delegate Task<OptionalValue<TOut>> AsyncContextualPayloadProcessor<in T, in TContext, TOut>(
        T value, TContext context);

    /// <summary>
    /// Flags, so options combine; Successful is zero and only means none of the extra cases is
    /// included.
    /// </summary>
    [Flags]
    public enum ProcessOptions
    {
        Successful = 0,
        WithIgnored = 1,
        WithFaulty = 2,
        Any = WithIgnored | WithFaulty,
    }
}
