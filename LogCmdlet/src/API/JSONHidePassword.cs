/*
 * Walks a parsed JSON tree and rewrites password values in place: HidePassword masks or encrypts
 * them and RecoverPassword decrypts them, and both then serialize the tree with the requested
 * formatting. A value counts as a password when its property name, or the "name" field of a
 * name/value object, contains "password" or "pswd" in any case. Blank input, unparseable JSON or a
 * failure during the walk raises OnError and returns the input unchanged. The chosen behavior is
 * kept in a field shared by HidePassword and the walk, so one instance should run one hide at a
 * time.
 */
using CryptCmdlet.CmdletInterface;
using CryptCmdlet.Extensions;
using LogCmdlet.API.Enums;
using LogCmdlet.API.Interfaces;
using LogCmdlet.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedModels.Helpers;
using System;

namespace LogCmdlet.API
{
    /// <summary>
    /// Replaces passwords to "***" or encoded string
    /// <para></para>Behavior defined by <see cref="PasswordBehavior">PasswordBehavior</see>
    /// </summary>
    public sealed class JSONHidePassword : IJSONHidePassword
    {
        /// <summary>
        /// The mask is fixed, so its length does not depend on the hidden value.
        /// </summary>
        public const string PasswordMask = "************";

        /// <summary>
        /// Keys are matched as case-insensitive substrings, so names such as UserPassword or
        /// pswdHash also count as passwords.
        /// </summary>
        public static readonly string[] PasswordKeys = new string[] { "password",
        "pswd"
        };

        private enum EncryptionDirection
        {
            Encrypt,
            Decrypt
        }
        /// <summary>
        /// HidePassword sets this before the walk and IterateThroughToken reads it; RecoverPassword
        /// leaves it as it is.
        /// </summary>
        private PasswordBehavior _passwordBehavior;
        public event EventHandler<string> OnError;
        public event EventHandler<string> OnWarning;
        public string RecoverPassword(string jsonString, Formatting outFormat = Formatting.None)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                OnError?.Invoke(this, $"RecoverPassword received empty string to recover password. It returns it back without modification due to it is null or empty");
                return jsonString;
            }
            JToken token = null;
            try
            {
                // The input is trimmed before parsing here, but the untrimmed string is what gets
                // returned on failure.
                token = JToken.Parse(jsonString.Trim());
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, $"Exception parsing json at JSONHidePassword.HidePassword. Returning unmodified string. Exception was '{e}'. Failing string was: '{jsonString.Trim()}'");
                return jsonString;
            }

            if (token == null)
            {
                OnError?.Invoke(this, $"Exception parsing json at JSONHidePassword.HidePassword. JSON token is null, returning original string.");
                return jsonString;
            }

            try
            {
                // The tree is modified in place, yet an exception partway through still returns
                // the original string rather than a partly changed one.
                IterateThroughToken(token, EncryptionDirection.Decrypt);
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, $"Exception midifying JSON. Returning unmodified string. Exception was '{e}'");
                return jsonString;
            }
            return token.ToString(outFormat);
        }

        public string HidePassword(string jsonString, Formatting outFormat = Formatting.None, PasswordBehavior passwordBehavior = PasswordBehavior.Hide)
        {
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                OnError?.Invoke(this, $"HidePassword received empty string to hide password. It returns it back without modification due to it is null or empty");
                return jsonString;
            }
            _passwordBehavior = passwordBehavior;
            JToken token = null;
            try
            {
                token = JToken.Parse(jsonString);
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, $"Exception parsing json at JSONHidePassword.HidePassword. Returning unmodified string. Exception was '{e}'");
                return jsonString;
            }

            if (token == null)
            {
                OnError?.Invoke(this, $"Exception parsing json at JSONHidePassword.HidePassword. JSON token is null, returning original string.");
                return jsonString;
            }

            try
            {
                IterateThroughToken(token, EncryptionDirection.Encrypt);
            }
            catch (Exception e)
            {
                OnError?.Invoke(this, $"Exception midifying JSON. Returning unmodified string. Exception was '{e}'");
                return jsonString;
            }
            return token.ToString(outFormat);
        }

        /// <summary>
        /// Recurses through properties, objects and arrays. A password property has its whole value
        /// replaced with a string, even when that value is an object or array, and it is not
        /// descended into. A non-matching property is descended into only when its value is an
        /// object or array. An object whose "name" matches a password key has its values[0].value
        /// replaced, and all of its children are still walked afterwards. Other scalar tokens are
        /// left as they are.
        /// </summary>
        private void IterateThroughToken(JToken token, EncryptionDirection encryptionDirection)
        {
            if (token is JProperty prop)
            {
                // A null value stays null and is not masked, encrypted or descended into.
                if (prop.Value.Type == JTokenType.Null)
                {
                    return;
                }
                if (ContainsKey(prop.Name))
                {
                    string encryptedValue;
                    if (encryptionDirection == EncryptionDirection.Encrypt)
                    {
                        if (_passwordBehavior == PasswordBehavior.Hide)
                        {
                            encryptedValue = PasswordMask;
                        }
                        else if (_passwordBehavior == PasswordBehavior.Encrypt)
                        {
                            encryptedValue = GetEncryptedString(prop.Value.ToString());
                        }
                        else
                        {
                            throw new Exception("Unknown hiding password behavior at IterateThroughToken #1");
                        }
                    }
                    else if (encryptionDirection == EncryptionDirection.Decrypt)
                    {
                        // In this branch every matching property goes to Decrypt without the
                        // IsEncryptedString check used for name/value objects; Decrypt returns a
                        // masked or plain value without the prefix unchanged.
                        encryptedValue = new DecryptString().Decrypt(prop.Value.ToString(), null);
                    }
                    else
                    {
                        throw new Exception("Unknown encryption direction at IterateThroughToken");
                    }
                    // A null result is stored as an empty string rather than as JSON null.
                    prop.Value = encryptedValue ?? "";


                }
                else if ((prop.Value.Type == JTokenType.Object) ||
                    (prop.Value.Type == JTokenType.Array))
                {
                    IterateThroughToken(prop.Value, encryptionDirection);
                }
            }
            else if (token is JObject jObject)
            {
                // Matches the shape {name: …, values: [{value: …}]}, where the name text decides
                // rather than the property key. Example:
                // {"name":"AdminPassword","values":[{"value":"x"}]} has "x" replaced by the mask
                // under Hide.
                if (jObject.TryGetValue("name", out JToken nameToken) && ContainsKey(nameToken.ToString()))//powershell object {name: '',value:''}
                {
                    // If values[0].value is absent, this object's value is left unchanged.
                    if (jObject.SelectToken("values[0].value") is JToken valueToken)
                    {
                        string encryptedValue = string.Empty;
                        if (encryptionDirection == EncryptionDirection.Encrypt)
                        {
                            if (_passwordBehavior == PasswordBehavior.Hide)
                            {
                                encryptedValue = PasswordMask;
                            }
                            else if (_passwordBehavior == PasswordBehavior.Encrypt)
                            {
                                encryptedValue = GetEncryptedString(valueToken.ToString());
                            }
                            else
                            {
                                throw new Exception("Unknown hiding password behavior at IterateThroughToken #2");
                            }
                        }
                        else if (encryptionDirection == EncryptionDirection.Decrypt)
                        {
                            // Values without the encrypted marker are written back unchanged.
                            if (valueToken.ToString().IsEncryptedString())
                            {
                                encryptedValue = new DecryptString().Decrypt(valueToken.ToString(), null);
                            }
                            else
                            {
                                encryptedValue = valueToken.ToString();
                            }
                        }
                        else
                        {
                            throw new Exception("Unknown encryption direction at IterateThroughToken");
                        }
                        JToken finalTokenToAdd = new JValue(encryptedValue);
                        valueToken.Replace(finalTokenToAdd);
                    }
                }
                // The object's properties then reach the JProperty branch, so a password-named
                // property inside this same object is also handled there.
                foreach (JToken child in token.Children())
                {
                    IterateThroughToken(child, encryptionDirection);
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                // Arrays are walked element by element, and primitive elements pass through every
                // branch unchanged.
                foreach (JToken child in token.Children())
                {
                    IterateThroughToken(child, encryptionDirection);
                }
            }
        }

        /// <summary>
        /// Returns false for a null or empty key. Otherwise it returns true when the upper-cased
        /// key contains any upper-cased entry of PasswordKeys; for example, "DB_PSWD" matches
        /// "pswd".
        /// </summary>
        private bool ContainsKey(string key)
        {
            if (PasswordKeys == null || string.IsNullOrEmpty(key))
            {
                return false;
            }

            foreach (string s in PasswordKeys)
            {
                if (key.ToUpperInvariant().Contains(s.ToUpperInvariant()))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// An input that already looks encrypted first raises a warning. If it then decrypts
        /// successfully, it is returned as is, which avoids encrypting twice. If decryption fails,
        /// a second warning is raised and the whole string is encrypted again.
        /// </summary>
        private string GetEncryptedString(string str)
        {
            if (str.IsEncryptedString())
            {
                RaiseOnWarning("Got string which was identified as encrypted string");
                try
                {
                    new DecryptString().Decrypt(str, null);
                    return str;
                }
                catch (Exception e)
                {
                    RaiseOnWarning("Could not validate encrypted string: " + e.ToString());
                }
            }
            return new EncryptString().Encrypt(str, null);
        }

        private void RaiseOnWarning(string message)
        {
            OnWarning?.Invoke(this, message);
        }

        /// <summary>
        /// Unsubscribes every handler from both events and clears them; no other resource is held.
        /// </summary>
        public void Dispose()
        {
            if (OnError != null)
            {
                foreach (Delegate item in OnError?.GetInvocationList())
                {
                    OnError -= item as EventHandler<string>;
                }
                OnError = null;
            }
            if (OnWarning != null)
            {
                foreach (Delegate item in OnWarning?.GetInvocationList())
                {
                    OnWarning -= item as EventHandler<string>;
                }
                OnWarning = null;
            }
        }
    }
}
