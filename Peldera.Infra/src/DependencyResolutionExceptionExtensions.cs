using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using Autofac.Core;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <summary>
    /// Extensions for Autofac's <see cref="DependencyResolutionException"/>
    /// </summary>
    [PublicAPI]
    public static class DependencyResolutionExceptionExtensions
    {
        /// <summary>
        /// Throws the exception that caused the resolution to fail: the first inner exception that is not a
        /// <see cref="DependencyResolutionException"/>, with its original stack trace. If there is none, the
        /// resolution exception itself is rethrown.
        /// </summary>
        /// <param name="exception">The resolution exception</param>
        [ContractAnnotation("=> halt")]
        [DoesNotReturn]
        public static void HandleAndThrow([JetBrains.Annotations.NotNull] this DependencyResolutionException exception)
        {
            Ensure.NotNull(nameof(exception), exception);

            // Autofac wraps a failing constructor in one resolution exception per level of the
            // dependency chain; the root cause sits under all of them.
            Exception cause = exception;
            while (cause is DependencyResolutionException && cause.InnerException != null)
            {
                cause = cause.InnerException;
            }

            ExceptionDispatchInfo.Capture(cause).Throw();
        }
    }
}
