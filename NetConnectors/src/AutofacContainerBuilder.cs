/*
 * Builds the Autofac container that wires the connector's services: configuration, logging,
 * RabbitMQ, pipes IPC, process launching, encryption, response building, and request field mapping
 * and validation. The static constructor makes one builder instance, and BuildContainer calls its
 * Create method, which registers every type and returns a newly built container. Many
 * registrations read settings such as the connector name, log level and batch size from the
 * Configurator instance registered in Create. Those values therefore come from the configuration
 * loaded when Create runs.
 */
using Autofac;

using CryptCmdlet.API;
using CryptCmdlet.Interfaces;
using CryptCmdlet.Workers;

using IPCommunicator;
using IPCommunicator.Interfaces;

using LogCmdlet;
using LogCmdlet.API;
using LogCmdlet.API.Interfaces;

using NetConnectors.Communication;
using NetConnectors.Communication.FieldsMap;
using NetConnectors.Communication.Interfaces;
using NetConnectors.Interfaces;
using NetConnectors.IPC;
using NetConnectors.IPC.Interfaces;

using RabbitMQOperator.Entities;
using RabbitMQOperator.Interfaces;
using RabbitMQOperator.Workers;

using SharedModels;
using SharedModels.Interfaces;
using SharedModels.Providers;

namespace NetConnectors
{
    internal class AutofacContainerBuilder : IContainerBuilder
    {
        /// <summary>
        /// Made once by the static constructor and reused by every BuildContainer call.
        /// </summary>
        private static IContainerBuilder _builder;


        static AutofacContainerBuilder()
        {
            _builder = new AutofacContainerBuilder();
        }


        #region Public methods

        /// <summary>
        /// Each call runs Create again, so it yields a separate container with its own Configurator
        /// instance and its own SingleInstance objects.
        /// </summary>
        internal static IContainer BuildContainer()
        {
            return _builder.Create();
        }

        #endregion

        #region Implement IContainerBuilder

        public IContainer Create()
        {
            // Registrations without a lifetime call use Autofac's default, which is a new instance
            // per resolve. ServiceTimer, just below, is ExternallyOwned, so the container never
            // disposes it and whoever resolves an ITimer must call Dispose.
            var builder = new ContainerBuilder();

            // Register global objects' types
            builder.RegisterType<ServiceTimer>()
                .ExternallyOwned()
                .As<ITimer>();
            builder.RegisterType<LogDBPathResolver>()
                .SingleInstance()
                .As<ILogDBPathResolver>();

            // The Configurator is constructed here, once per Create call, from
            // Constants.ConfigPath, and every later lambda that resolves it reads this same loaded
            // Config.
            builder.RegisterInstance(new ConfigManager.Configurator<ConfigInstance>(Constants.ConfigPath))
                .SingleInstance();

            builder.RegisterType<Communication.RabbitMQManager>()
                .SingleInstance()
                .As<Communication.Interfaces.IRabbitMQManager>();
            builder.RegisterType<JSONHidePassword>()
                .InstancePerDependency()
                .As<IJSONHidePassword>();

            // Both providers are created per resolve and named from Config.ConnectorName, which is
            // read from the shared Configurator at resolve time.
            builder.Register<IEventLogProvider>(
                    component => new SystemLogProvider(
                        component.Resolve<ConfigManager.Configurator<ConfigInstance>>().Config.ConnectorName));

            builder.Register<ILogProvider>(
                    component => new ServiceLogProvider(
                        component.Resolve<ConfigManager.Configurator<ConfigInstance>>().Config.ConnectorName));


            // Each ILogManager gets Config.LogLevel and fresh event and service log providers,
            // resolved from the registrations above.
            builder.Register(
                    component => new LogManager(
                        component.Resolve<ConfigManager.Configurator<ConfigInstance>>().Config.LogLevel,
                        component.Resolve<IEventLogProvider>(),
                        component.Resolve<ILogProvider>()))
                .InstancePerDependency()
                .As<ILogManager>();

            builder.RegisterType<RabbitMQWorkerBuilder>()
                .InstancePerDependency()
                .As<IRabbitMQWorkerBuilder>();

            builder.RegisterType<PipesClient>()
                .InstancePerDependency()
                .As<IPipesClient>();

            builder.RegisterType<RabbitMQConnectionParamsBuilder>()
                .InstancePerDependency()
                .As<IRabbitMQConnectionParamsBuilder>();

            // Built by hand so that it receives a SymmetricCrypt, which is registered below only
            // as its concrete type and not under an interface.
            builder.Register(c => new RabbitMQBroadcastConnectionParams(
                    c.Resolve<ConfigManager.Configurator<ConfigInstance>>(),
                    c.Resolve<SymmetricCrypt>()))
                .InstancePerDependency();

            builder.RegisterType<ProcessProxy>()
                .InstancePerDependency()
                .As<IProcessProxy>();

            builder.RegisterType<DPAPIWorker>()
                .InstancePerDependency()
                .As<ICryptoWorker>();
            // SymmetricCrypt is built over whichever ICryptoWorker is registered, here
            // DPAPIWorker.
            builder.Register(c => new SymmetricCrypt(c.Resolve<ICryptoWorker>()))
                .InstancePerDependency();

            builder.Register(
                    c => new ResponseBuilder(
                        c.Resolve<ILogManager>(),
                        c.Resolve<ConfigManager.Configurator<ConfigInstance>>().Config.SearchResponseBatchSize))
                .InstancePerDependency()
                .As<IResponseBuilder>();

            builder.RegisterType<ResponseSender>()
                .InstancePerDependency()
                .As<IResponseSender>();

            // The validator set is fixed here: attributes, metadata and request ID validators, in
            // that order, in a new array for each resolve.
            builder.Register(
                    c => new FieldsValidator(new IFieldValidator[] {
                        new Communication.FieldsMap.Validators.AttributesValidator(),
                        new Communication.FieldsMap.Validators.MetaDataValidator(),
                        new Communication.FieldsMap.Validators.RequestIDValidator()
                    }))
                .As<IFieldsValidator>();
            // Seven mappers share the IFieldMapper service. Resolving IEnumerable<IFieldMapper>
            // yields all of them in registration order, while resolving a single IFieldMapper
            // gives the last one registered, RequestCreatedForSyncIdMapper.
            builder.RegisterType<IdentityValueMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<RequestIDMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<ObjTypeMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<ManagedSystemIdMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<ParentAuditLogIdMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<ProvisionRequestIdMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<RequestCreatedForSyncIdMapper>()
                .InstancePerDependency()
                .As<IFieldMapper>();
            builder.RegisterType<RequestParamCreator>()
                .As<IRequestParamCreator>()
                .InstancePerDependency();

            builder.RegisterType<IPCStringReader>()
                .InstancePerDependency()
                .As<IIPCStringReader>();

            builder.RegisterType<IPCJsonReader>()
                .InstancePerDependency()
                .As<IIPCJsonReader>();

            // Build does not check constructor dependencies, so a missing one surfaces only when
            // that type is first resolved.
            return builder.Build();
        }

        #endregion
    }
}
