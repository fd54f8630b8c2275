/*
 * Autofac helpers that register a pipeline step as a single instance. Each step is exposed as its
 * step interface and as itself, and is keyed under IPipelineStep by a name derived from its type.
 */
using System.Collections.Generic;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Metadata;

namespace Peldera.SourceResolver.Pipeline.Common
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle>
            RegisterPipelineStep<T, TIn, TContext>(this ContainerBuilder @this)
            where T : IPipelineStep<TIn, TContext>
            where TContext : IScanContext =>
            @this.RegisterType<T>()
                .As<IPipelineStep<TIn, TContext>>()
                .Keyed<IPipelineStep>(CalculatePipelineStepKey<T>())
                .AsSelf()
                .SingleInstance();

        /// <summary>
        /// Aggregation steps are also exposed as a step over ICollection of the item type, so they
        /// can be resolved as steps that take the whole collection.
        /// </summary>
        public static IRegistrationBuilder<T, ConcreteReflectionActivatorData, SingleRegistrationStyle>
            RegisterAggregationPipelineStep
            <T, TInItem, TContext>(this ContainerBuilder @this)
            where T : IAggregationPipelineStep<TInItem, TContext>
            where TContext : IScanContext =>
            @this.RegisterType<T>()
                .As<IPipelineStep<ICollection<TInItem>, TContext>>()
                .As<IAggregationPipelineStep<TInItem, TContext>>()
                .Keyed<IPipelineStep>(CalculatePipelineStepKey<T>())
                .AsSelf()
                .SingleInstance();

        /// <summary>
        /// Generic steps use the generic definition's full name, so every closed form shares one
        /// key: for example, Ns.Step&lt;int&gt; and Ns.Step&lt;string&gt; are both keyed as
        /// "Ns.Step`1".
        /// </summary>
        private static string CalculatePipelineStepKey<TStep>() =>
            typeof(TStep).IsGenericType
                ? typeof(TStep).GetGenericTypeDefinition().FullName
                : typeof(TStep).FullName;
    }
}
