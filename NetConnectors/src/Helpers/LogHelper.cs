/*
 * Extends an Autofac lifetime scope so callers can get an ILogManager in every case. A
 * BackupLogger takes over when the scope is null, when resolving throws, or when the resolved
 * logger is null. In each fallback case the backup logger first records the failure, including the
 * name of the method that called GetLogger, before it is returned.
 */
using Autofac;

using LogCmdlet;
using LogCmdlet.API;
using LogCmdlet.API.Interfaces;

using SharedModels.Enums;

namespace NetConnectors.Helpers
{
    internal static class LogHelper
    {
        /// <summary>
        /// Never returns null: when no container is given or resolution fails, a BackupLogger is
        /// returned after logging why.
        /// </summary>
        public static ILogManager GetLogger(this ILifetimeScope lifetimeScope)
        {
            ILogManager managerLog;
            // A null scope is logged at Fatal level, while failures inside an existing scope are
            // logged at Error level.
            if (lifetimeScope != null)
            {
                try
                {
                    managerLog = lifetimeScope.Resolve<ILogManager>();
                    if (managerLog == null)
                    {
                        managerLog = new BackupLogger();
                        // Depth 2 names the method that called GetLogger.
                        managerLog.WriteToAllLogs(
                            LogLevel.Error.ToInt32(),
                            $"Resolved logger is Null. Returning backup logger at GetLogger. GetLogger caller was '{ReflectionHelper.GetFullMethodName(2)}'",
                            ReflectionHelper.GetFullMethodName());
                    }
                }
                catch (System.Exception e)
                {
                    // Any exception from Resolve, such as a missing registration, is caught here
                    // instead of reaching the caller, and its full text goes into the logged
                    // message.
                    managerLog = new BackupLogger();
                    managerLog.WriteToAllLogs(
                            LogLevel.Error.ToInt32(),
                            $"Cannot resolve logger from container due to '{e}'. Using backup file logger. GetLogger caller was '{ReflectionHelper.GetFullMethodName(2)}",
                            ReflectionHelper.GetFullMethodName());
                }
            }
            else
            {
                managerLog = new BackupLogger();
                managerLog.WriteToAllLogs(
                    LogLevel.Fatal.ToInt32(),
                    $"_container is NULL at GetLogger. GetLogger caller was '{ReflectionHelper.GetFullMethodName(2)}'",
                    ReflectionHelper.GetFullMethodName());
            }

            return managerLog;
        }
    }
}
