using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using JetBrains.Annotations;

namespace Peldera.Infra
{
    /// <inheritdoc />
    /// <summary>
    ///     Manage modules through their life cycle. Use this class when a module have dependencies or child modules.
    ///     This should be used by the top most module (the module that further manages child modules if any) to properly
    ///     manage dependencies between the modules
    /// </summary>
    [Obsolete("Only used by topaz should be deleted")]
    public abstract class ModuleManager : Module
    {
        [NotNull] private readonly List<Module> _modules;

        [NotNull] private readonly ContainerBuilder _containerBuilder;

        [CanBeNull] private IContainer _container;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ModuleManager" /> class.
        ///     Should not execute any blocking calls.
        /// </summary>
        protected ModuleManager()
        {
            _modules = new List<Module>();
            _containerBuilder = new ContainerBuilder();
            // Any module that asks for a CancellationToken is given this manager's token.
            _containerBuilder.Register(_ => CancellationToken).As<System.Threading.CancellationToken>();
        }

        protected override async Task OnStartAsync()
        {
            // All children finish StartAsync before any child's tasks start, so no task runs
            // against a sibling that has not started yet.
            foreach (var module in _modules)
            {
                await module.StartAsync();
            }

            foreach (var module in _modules)
            {
                module.StartTasks();
            }
        }

        protected override async Task OnStopAsync()
        {
            // Cancels first so periodic tasks in the children end; StopAsync waits for those tasks
            // and would otherwise wait on loops that never finish.
            CancellationTokenSource.Cancel();

            // Children stop in reverse order of adding, so a module stops before the modules added
            // ahead of it.
            foreach (var module in Enumerable.Reverse(_modules))
            {
                // A failure in one child is swallowed so the remaining children are still stopped.
                try
                {
                    await module.StopAsync();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        ///     Registers seconded modules without resolving dependencies
        /// </summary>
        /// <param name="moduleTypes">The types of the seconded modules</param>
        protected void AddModules(params Type[] moduleTypes)
        {
            Ensure.NotNullOrEmpty(nameof(moduleTypes), moduleTypes);

            foreach (var type in moduleTypes)
            {
                // Singletons keep one shared instance per type; PreserveExistingDefaults keeps an
                // earlier registration as the default for the same service.
                _containerBuilder.RegisterType(type).AsImplementedInterfaces().AsSelf().SingleInstance()
                    .PreserveExistingDefaults();
            }

            // Builds the container on each call; Autofac allows only one Build per
            // ContainerBuilder, so AddModules and LoadAutofacRegistrars must come first and
            // AddModules only once.
            _container = _containerBuilder.Build();

            try
            {
                _modules.AddRange(moduleTypes.Select(type => (Module) _container.Resolve(type)));
            }
            catch (DependencyResolutionException e)
            {
                e.HandleAndThrow();
            }

            foreach (var module in _modules)
            {
                // Ties each child to this manager's token, which the child accepts only while it
                // is still Creating.
                module.RegisterCancellationToken(CancellationToken);
            }
        }

        /// <summary>
        /// Loads autofac registrars that adds necessaty functionality to container that is built
        /// </summary>
        /// <param name="autofacRegistrars">Classes that adds the required functionality</param>
        protected void LoadAutofacRegistrars(params Autofac.Module[] autofacRegistrars)
        {
            foreach (var autofacRegistrar in autofacRegistrars)
            {
                _containerBuilder.RegisterModule(autofacRegistrar);
            }
        }
    }
}
