using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AutoClickerApp;
using Xunit;

// The clock mark and the settings file are shared by the whole process, so no test runs beside
// another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LicenseTests
    {
        [Fact]
        public void ValidateKeyRefusesEachMalformedKeyWithItsMessage()
        {
            string hwid = LicenseSystem.GetMachineHwid();
            Assert.Equal("Cole a sua key para continuar.", LicenseSystem.ValidateKey(" \r\n\t", hwid, false).ErrorMessage);
            Assert.Equal("Formato de key inválido. A key deve começar com 'NPA-'.", LicenseSystem.ValidateKey("ABC-QUJD", hwid, false).ErrorMessage);
            // A lowercase prefix passes, so the Base64url check is the one that refuses.
            Assert.Equal("Key inválida ou incompleta. Copie todos os caracteres da key.", LicenseSystem.ValidateKey("npa-!!!!", hwid, false).ErrorMessage);
            Assert.Equal("Key inválida ou corrompida. Verifique se copiou a key inteira.", LicenseSystem.ValidateKey("NPA-AAAA", hwid, false).ErrorMessage);

            byte[] data = new byte[86];
            data[0] = 1;
            data[1] = 2;
            string forged = "NPA-" + Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            LicenseValidationResult result = LicenseSystem.ValidateKey(forged, hwid, false);
            Assert.False(result.IsValid);
            Assert.False(String.IsNullOrEmpty(result.ErrorMessage));
            Assert.Equal(forged, result.NormalizedKey);
        }

        [Fact]
        public void MachineIdIsStableAndTypedIdsAreNormalized()
        {
            string hwid = LicenseSystem.GetMachineHwid();
            Assert.Matches(new Regex("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), hwid);
            Assert.Equal(hwid, LicenseSystem.GetMachineHwid());

            Assert.Equal("ABCD-1234-EF56-7890", LicenseSystem.NormalizeHwid(" abcd:1234 ef56_7890\n"));
            Assert.Equal("", LicenseSystem.NormalizeHwid("ABCD-1234-EF56-789"));
            Assert.Equal("", LicenseSystem.NormalizeHwid("ABCD-1234-EF56-78901"));
        }

        [Fact]
        public void SettingsFileKeepsOtherLinesAndReplacesKeyAndTheme()
        {
            if (Directory.Exists(LicenseStorage.ConfigDirPath)) Directory.Delete(LicenseStorage.ConfigDirPath, true);
            bool dark;
            Assert.Equal("", LicenseStorage.LoadSavedLicenseKey(out dark));
            Assert.True(dark);

            LicenseStorage.SaveLicenseKeyAndTheme("NPA-first", false);
            Assert.Equal("NPA-first", LicenseStorage.LoadSavedLicenseKey(out dark));
            Assert.False(dark);

            File.WriteAllLines(LicenseStorage.ConfigFilePath, new[] { "# nota", "LicenseKey=old", "Volume=3", "DarkMode=0", "LicenseKey=older" });
            LicenseStorage.SaveLicenseKeyAndTheme("NPA-new", true);
            Assert.Equal(new[] { "# nota", "LicenseKey=NPA-new", "Volume=3", "DarkMode=1", "LicenseKey=NPA-new" }, File.ReadAllLines(LicenseStorage.ConfigFilePath));
            Assert.Equal("NPA-new", LicenseStorage.LoadSavedLicenseKey(out dark));
            Assert.True(dark);
        }

        [Fact]
        public void ClockMarkRaisesEffectiveTimeOnlyWhenGenuine()
        {
            Directory.CreateDirectory(LicenseStorage.ConfigDirPath);
            long ahead = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + 3 * 24 * 3600;
            string record = ClockRecord(ahead);

            // The altered mark comes first: a genuine one stays in the process's cache.
            File.WriteAllText(LicenseStorage.ClockFilePath, record.Substring(0, record.Length - 1) + (record.EndsWith("0") ? "1" : "0"));
            Assert.True(LicenseSystem.GetCachedEffectiveUtcNow() < DateTime.UtcNow.AddDays(1));

            File.WriteAllText(LicenseStorage.ClockFilePath, record);
            Assert.True(LicenseSystem.GetCachedEffectiveUtcNow() >= DateTime.UtcNow.AddDays(2));
        }

        [Fact]
        public void ShortStatusNamesTypeAndRemainingTime()
        {
            Assert.Equal("Sem licença ativa", new LicenseValidationResult().FormatShortStatus());
            Assert.Equal("Key Vitalícia", Lifetime(false).FormatShortStatus());
            Assert.Equal("Key Vitalícia (este PC)", Lifetime(true).FormatShortStatus());

            DateTime now = LicenseSystem.GetCachedEffectiveUtcNow();
            Assert.Equal("Key Temporária • 2d 5h restantes", Temporary(now.AddHours(53).AddMinutes(30)).FormatShortStatus());
            Assert.Equal("Key Temporária • 3h 20min restantes", Temporary(now.AddHours(3).AddMinutes(20).AddSeconds(30)).FormatShortStatus());
            Assert.Equal("Key Temporária • 1 min restantes", Temporary(now.AddSeconds(30)).FormatShortStatus());
            Assert.Equal("Key expirada", Temporary(now.AddSeconds(-10)).FormatShortStatus());
        }

        internal static LicenseValidationResult Lifetime(bool locked)
        {
            return new LicenseValidationResult { IsValid = true, Type = LicenseKeyType.Lifetime, IsHwidLocked = locked, ExpiresUtc = DateTime.MaxValue };
        }

        private static LicenseValidationResult Temporary(DateTime expires)
        {
            return new LicenseValidationResult { IsValid = true, Type = LicenseKeyType.Temporary, ExpiresUtc = expires };
        }

        /// <summary>The record as the comment on EncodeClockRecord describes it.</summary>
        private static string ClockRecord(long unix)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] mac = sha.ComputeHash(Encoding.UTF8.GetBytes("NPA-CLK-V1:" + unix));
                return unix + ":" + BitConverter.ToString(mac, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
