/*
 * Exercises the cmdlet assemblies two ways: the job tests run real scripts through pwsh and
 * inspect their output, files or the log service's lines, while the rule tests call the cmdlet and
 * logging classes directly for masking, file numbering, decryption pass-through and level
 * filtering.
 */
using CryptCmdlet.CmdletInterface;
using LogCmdlet.API;
using LogCmdlet.API.Cmdlets;
using LogCmdlet.API.Enums;
using SharedModels.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Tests
{
    public class CmdletJobTests
    {
        [Fact]
        public void EncryptedStringRoundTripsAndWrongSaltFails()
        {
            var output = Run.Pwsh(
                "$e = ConvertTo-EncryptedString -StringToEnctypt 'secret text' -Entroypy 'salt'; $e; " +
                "ConvertFrom-EncryptedString -StringToDecrypt $e -Entroypy 'salt'; " +
                "try { ConvertFrom-EncryptedString -StringToDecrypt $e -Entroypy 'other' } catch { 'WRONG SALT FAILED' }");
            // Output is stdout then stderr; lines[0] is the encrypted string and lines[1] the
            // decrypted text, trimmed of any carriage return.
            var lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            Assert.StartsWith("enc:", lines[0]);
            Assert.Equal("secret text", lines[1].Trim());
            Assert.Contains("WRONG SALT FAILED", output);
        }

        [Fact]
        public void AddDbLogReachesTheLogService()
        {
            using var logService = new LogServiceProcess();

            Run.Pwsh("Add-DbLog -Message 'filtered out' -LogLevel 1 -MinLogLevel 2; " +
                     "Add-DbLog -Message 'cmdlet entry' -LogLevel 2 -MinLogLevel 1 -RequestID R-7 -IdentityValue jdoe");

            var line = logService.WaitFor("cmdlet entry");
            Assert.Contains("LogLevel = 2 | Source = PowerShell script | RequestID = R-7 | IdentityValue = jdoe", line);
            // The filtered entry was written before the kept one, so once the kept line has
            // arrived a short wait is enough to show it never came.
            Assert.Null(logService.WaitFor("filtered out", 500));
        }

        [Fact]
        public void SaveThenRestoreSimulation()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var output = Run.Pwsh(
                $"Save-Simulation -RequestString '{{\"user\":\"u\",\"password\":\"p4ss\"}}' -ConnectorFolder '{folder}' -FunctionName Create -PasswordBehavior Encrypt; " +
                $"$f = Get-ChildItem '{folder}/Simulation'; $f.Name; Restore-Simulation -SimulationString (Get-Content $f.FullName -Raw)");
            var saved = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Simulation"))[0]);

            // The printed file name is the function, the number 0 for the fresh folder and the
            // time of day with milliseconds.
            Assert.Matches(@"Create-0-\d\d_\d\d_\d\d_\d{3}\.json", output);
            Assert.Contains("\"password\": \"enc:", saved);
            Assert.DoesNotContain("p4ss", saved);
            // The saved file keeps only the encrypted password, while Restore-Simulation prints it
            // decrypted.
            Assert.Contains("\"password\": \"p4ss\"", output);
        }
    }

    public class CmdletRuleTests
    {
        [Fact]
        public void HideMasksBothShapesOfPasswordField()
        {
            using var hider = new JSONHidePassword();
            var hidden = hider.HidePassword(
                "{\"userPassword\":\"a\",\"attrs\":[{\"name\":\"PSWD\",\"values\":[{\"value\":\"b\"}]},{\"name\":\"login\",\"values\":[{\"value\":\"c\"}]}]}");

            // Both shapes get twelve asterisks: the top-level userPassword value and the values of
            // the attribute named PSWD; the login attribute keeps its value.
            Assert.Equal("{\"userPassword\":\"************\",\"attrs\":[{\"name\":\"PSWD\",\"values\":[{\"value\":\"************\"}]},{\"name\":\"login\",\"values\":[{\"value\":\"c\"}]}]}", hidden);
        }

        [Fact]
        public void NextSimulationNumberIsOneAboveTheHighest()
        {
            var name = new SaveSimulation().GetNextFileName(
                new[] { "/s/F-0-10_00_00_000.json", "/s/F-3-10_00_00_000.json", "/s/G-H-9-10_00_00_000.json", "/s/F-x-1.json" }, null);

            // Only F-0 and F-3 carry a number where it is read, so the highest is 3 and the next
            // 4; names of other functions count too, and a null function gives UNDEFINED.
            Assert.StartsWith("UNDEFINED-4-", name);
        }

        [Fact]
        public void DecryptPassesBlankAndUnmarkedInputThrough()
        {
            var decrypt = new DecryptString();

            Assert.Equal("  ", decrypt.Decrypt("  ", null));
            Assert.Equal(" plain", decrypt.Decrypt(" plain", null));
            // The prefix check is case-sensitive: ENC: is not taken as encrypted and comes back
            // unchanged.
            Assert.Equal("ENC:abc", decrypt.Decrypt("ENC:abc", null));
            Assert.Throws<CryptographicException>(() => decrypt.Decrypt(new EncryptString().Encrypt("x", "a"), "b"));
        }

        [Fact]
        public void LogManagerDropsEntriesBelowTheMinimalLevelOrBlank()
        {
            var provider = new RecordingProvider();
            using var manager = new LogManager(2, null, provider);

            manager.WriteDBLog(1, "below");
            manager.WriteDBLog(2, " ");
            manager.WriteDBLog(2, "kept", requestID: "R");
            manager.SetLogLevel(3);
            manager.WriteDBLog(2, "now below");

            // Level 1 is below the minimum 2, the blank message is dropped, and after
            // SetLogLevel(3) level 2 is below too, leaving only kept.
            Assert.Equal(new[] { "kept" }, provider.Messages);
        }
    }
}
