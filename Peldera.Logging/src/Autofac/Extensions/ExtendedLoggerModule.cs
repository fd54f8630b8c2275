/*
 * Adds automatic logger injection to an Autofac container. A component whose class has a
 * constructor taking IExtendedLogger gets a logger named after that class, with no separate
 * registration. Load registers fallback services, and AttachToComponentRegistration inspects every
 * registration as the container is built. For each matching registration it adds a middleware to
 * the resolve pipeline. At resolve time that middleware adds one extra constructor parameter,
 * which builds the logger from the constructor's declaring type.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Activators.Reflection;
using Autofac.Core.Registration;
using Autofac.Core.Resolving.Pipeline;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;

namespace Peldera.Logging.Autofac.Extensions
{
    /// <summary>
    /// Supplies IExtendedLogger constructor parameters named after the class being built.
    /// </summary>
    internal sealed class ExtendedLoggerModule : global::Autofac.Module
    {
        /// <summary>
        /// Name of the logger given to anyone who resolves IExtendedLogger directly rather than
        /// through a constructor parameter.
        /// </summary>
        private const string DefaultLoggerName = "Peldera.Logging.Default";

        private static readonly ExtendedLoggerParameterMiddleware Middleware = new ExtendedLoggerParameterMiddleware();

        protected override void Load(ContainerBuilder builder)
        {
            // PreserveExistingDefaults keeps this as a fallback, so an IExtendedLogger registered
            // elsewhere stays the default.
            builder.Register(_ => LogManager.GetLogger(DefaultLoggerName))
                .As<IExtendedLogger>()
                .PreserveExistingDefaults();

            // One shared enricher for the whole container, again yielding to any enricher
            // registered elsewhere.
            builder.RegisterType<LogContextEnricher>()
                .As<IExtendedLoggerEnricher>()
                .SingleInstance()
                .PreserveExistingDefaults();
        }

        protected override void AttachToComponentRegistration(IComponentRegistryBuilder componentRegistry, IComponentRegistration registration)
        {
            // Only reflection-activated components are inspected, because only they expose a
            // constructed type; delegate and instance registrations get no middleware.
            if (registration.Activator is ReflectionActivator activator && TakesExtendedLogger(activator.LimitType))
            {
                // The middleware is attached once per matching registration and runs on every
                // resolve of that component.
                registration.PipelineBuilding += (_, pipeline) => pipeline.Use(Middleware);
            }
        }

        private static bool TakesExtendedLogger(Type type)
        {
            // Non-public constructors are included, so an internal or private constructor taking
            // the logger also qualifies the type.
            return type
                .GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Any(constructor => constructor.GetParameters().Any(IsExtendedLoggerParameter));
        }

        private static bool IsExtendedLoggerParameter(ParameterInfo parameter)
        {
            return parameter.ParameterType == typeof(IExtendedLogger);
        }

        /// <summary>
        /// Adds, before the constructor is chosen, a parameter that answers IExtendedLogger with
        /// a logger named after the constructor's class.
        /// </summary>
        private sealed class ExtendedLoggerParameterMiddleware : IResolveMiddleware
        {
            /// <summary>
            /// The value factory uses the parameter's constructor, so the logger is named after the
            /// class that declares it, not the interface it is resolved as.
            /// </summary>
            private static readonly Parameter LoggerParameter = new ResolvedParameter(
                (parameter, _) => IsExtendedLoggerParameter(parameter),
                (parameter, _) => LogManager.GetLogger(parameter.Member.DeclaringType));

            /// <summary>
            /// Running in ParameterSelection puts the extra parameter in place before Autofac picks
            /// and calls a constructor.
            /// </summary>
            public PipelinePhase Phase => PipelinePhase.ParameterSelection;

            public void Execute(ResolveRequestContext context, Action<ResolveRequestContext> next)
            {
                // Appending keeps any parameters already in the request ahead of this one in the
                // list.
                context.ChangeParameters(context.Parameters.Append(LoggerParameter));
                next(context);
            }
        }
    }
}
