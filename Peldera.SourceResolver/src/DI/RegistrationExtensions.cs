/*
 * Autofac registration helper: any constructor parameter whose type is exactly ILogger gets a
 * LogManager logger named for the class that declares that constructor.
 */
using Autofac;
using Autofac.Builder;
using Peldera.Logging.Logger;
using Microsoft.Extensions.Logging;

namespace Peldera.SourceResolver.DI
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<T, ReflectionActivatorData, TRegistrationStyle> WithILoggerParameter<T, TRegistrationStyle>(
            this IRegistrationBuilder<T, ReflectionActivatorData, TRegistrationStyle> @this) =>
            @this.WithParameter(
                (pi, _) => pi.ParameterType == typeof(ILogger),
                (pi, _) =>
                    LogManager.GetLogger(pi.Member.DeclaringType));
    }
}
