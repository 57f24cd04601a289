using LogCmdlet.API.Enums;
using Newtonsoft.Json;
using System;

namespace LogCmdlet.API.Interfaces
{
    public interface IJSONHidePassword : IDisposable
    {

        event System.EventHandler<string> OnError;
        /// <summary>
        /// Replaces passwords with "***" or encoded string
        /// <para></para>If json is invalid, it returns string as is
        /// </summary>
        /// <param name="jsonString"></param>
        /// <param name="outFormat"></param>
        /// <returns></returns>
        string HidePassword(string jsonString, Formatting outFormat = Formatting.None, PasswordBehavior passwordBehavior = PasswordBehavior.Hide);
        /// <summary>
        /// Replaces encrypted password fields with their decrypted values; failures return the
        /// input unchanged.
        /// </summary>
        string RecoverPassword(string jsonString, Formatting outFormat = Formatting.None);
    }
}
