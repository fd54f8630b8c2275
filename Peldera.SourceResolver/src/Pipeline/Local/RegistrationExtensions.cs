/*
 * Registers a FallbackStepsIteratorPipelineSegment with an Autofac container builder. Its branch
 * module, input filter, diagnostics scope name, step ordering and optional fallback condition are
 * supplied as constructor arguments matched by type, and the segment is exposed only through the
 * interfaces it implements.
 */
using System;
using Autofac;
using Autofac.Builder;
using Peldera.SourceResolver.Pipeline.Common;

namespace Peldera.SourceResolver.Pipeline.Local
{
    public static class RegistrationExtensions
    {
        /// <summary>
        /// Each TypedParameter fills the constructor argument of exactly that type. inputFilter and
        /// stepsOrderKeySelector are keyed by their runtime delegate type, so they must be non-null
        /// or GetType throws. fallbackCondition uses an explicit typeof, so null is allowed and
        /// passed through. The string parameter fills a string constructor argument with
        /// diagnosticsScopeName.
        /// </summary>
        public static IRegistrationBuilder<
            FallbackStepsIteratorPipelineSegment<TSegmentInput, TSegmentOutput, TContext>,
            ConcreteReflectionActivatorData, SingleRegistrationStyle> RegisterFallbackStepsIteratorPipelineSegment<
                TSegmentInput, TSegmentOutput, TContext>(
                this ContainerBuilder builder,
                IBranchModule branchModule,
                string diagnosticsScopeName,
                Func<TSegmentInput, TContext, bool> inputFilter,
                Func<IPipelineStep<TSegmentInput, TContext>, int> stepsOrderKeySelector,
                Func<TSegmentOutput, TContext, IContextualPayload<TSegmentOutput, TContext>, bool>? fallbackCondition = null
            )
            where TContext : IScanContext
            =>
                builder.RegisterType<FallbackStepsIteratorPipelineSegment<TSegmentInput, TSegmentOutput, TContext>>()
                    .WithParameter(new TypedParameter(typeof(IBranchModule), branchModule))
                    .WithParameter(
                        new TypedParameter(inputFilter.GetType(),
                            inputFilter)
                    )
                    .WithParameter(
                        new TypedParameter(typeof(string),
                            diagnosticsScopeName)
                    )
                    .WithParameter(
                        new TypedParameter(stepsOrderKeySelector.GetType(),
                            stepsOrderKeySelector)
                    )
                    .WithParameter(
                        new TypedParameter(typeof(Func<TSegmentOutput, TContext, IContextualPayload<TSegmentOutput, TContext>, bool>),
                            fallbackCondition)
                    )
                    .AsImplementedInterfaces();
    }
}
