/*
 * Copies the broker host, port, virtual host, user and TLS flag from the configuration as it is at
 * construction; a later reload doesn't change this instance, and the queue fields stay unset.
 */
using ConfigManager;
using CryptCmdlet.API;
using CryptCmdlet.Common;
using CryptCmdlet.Extensions;

namespace RabbitMQOperator.Entities
{
    /// <summary>
    /// The broker settings of the current configuration, its "enc:" password decrypted.
    /// </summary>
    public class RabbitMQBroadcastConnectionParams : RabbitMQConnectionParams
    {
        public RabbitMQBroadcastConnectionParams(Configurator<SharedModels.ConfigInstance> configurator, SymmetricCrypt crypt)
        {
            var config = configurator.Config;
            BrokerHost = config.RabbitMQHost;
            Port = config.RabbitMQPort;
            VirtualHost = config.RabbitMQVhost;
            UserName = config.RabbitMQUsername;
            IsTLSEnabled = config.IsTLSEnabled;
            // A password that counts as encrypted has its prefix cut off and only the rest
            // decrypted; any other password is used exactly as written.
            Password = config.RabbitMQPassword.IsEncryptedString()
                ? crypt.DecryptFromString(config.RabbitMQPassword.Substring(CommonStrings.EncryptedPrefix.Length), null, null)
                : config.RabbitMQPassword;
        }
    }
}
