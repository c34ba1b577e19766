/*
 * Starts the program and decides whether a license is active before the main window opens. It
 * first reads the saved key and theme from a per-user settings file and computes this machine's
 * ID. It then validates the key; if there is no key or the key fails, it shows an activation
 * dialog and saves the accepted key. Validation decodes the key, checks its ECDSA P-256 signature
 * over a 22-byte payload, and checks the payload's version, optional machine binding and expiry.
 * Expiry is judged against the latest of the local clock, a hashed time mark kept in a file and
 * the registry, and a cached web server Date header. Static fields guarded by one lock hold that
 * cached time state.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace AutoClickerApp
{
    /// <summary>
    /// Ponto de entrada do programa.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Win32 call that tells Windows the process handles its own DPI scaling, so forms are not
        /// bitmap-stretched on high-DPI screens.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main()
        {
            // Any failure here, such as the entry point being missing, is ignored and the app runs
            // with default scaling.
            try { SetProcessDPIAware(); } catch { }

            // Forçar TLS 1.2 para conexões HTTPS seguras com a API
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls12; } catch { }

            // Both calls must come before any form is created; WinForms throws if compatible text
            // rendering is changed after the first window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Carrega key salva e tema
            bool lastTheme;
            // Returns an empty key when there is no file or it cannot be read. The theme is then
            // left at its default of dark.
            string savedKey = LicenseStorage.LoadSavedLicenseKey(out lastTheme);
            // The same ID string is shown on the activation screen and checked against the key's
            // embedded hash.
            string hwid = LicenseSystem.GetMachineHwid();

            LicenseValidationResult validated = null;
            string initialError = null;

            if (!String.IsNullOrEmpty(savedKey))
            {
                // Passing true lets validation query web time if the cache is stale, so startup
                // can wait up to a few seconds on a slow network.
                validated = LicenseSystem.ValidateKey(savedKey, hwid, true);
                if (!validated.IsValid)
                {
                    initialError = validated.ErrorMessage;
                }
            }

            // Se não há key válida, exibe tela de ativação
            if (validated == null || !validated.IsValid)
            {
                // initialError stays null when there was no saved key, so the dialog opens without
                // a message. With an invalid saved key it shows why that key was rejected.
                using (ActivationForm activationForm = new ActivationForm(hwid, savedKey, initialError, lastTheme, false))
                {
                    // Closing or cancelling the dialog, or returning without a valid result, ends
                    // Main before any main window is created.
                    if (activationForm.ShowDialog() != DialogResult.OK || activationForm.ValidatedLicense == null || !activationForm.ValidatedLicense.IsValid)
                    {
                        // Cancelado: sai do programa
                        return;
                    }
                    validated = activationForm.ValidatedLicense;
                    lastTheme = activationForm.IsDarkMode;
                    // Saves the whitespace-stripped key from validation, not the raw pasted text.
                    // Errors while saving are swallowed, so a failed write just means activation
                    // is asked again next launch.
                    LicenseStorage.SaveLicenseKeyAndTheme(validated.NormalizedKey, lastTheme);
                }
            }

            // Abre o programa principal
            Application.Run(new MainForm(validated));
        }
    }

    /// <summary>
    /// None is the default for failed results, because ValidateKey never sets Type on errors raised
    /// before the type byte is read.
    /// </summary>
    enum LicenseKeyType { None, Temporary, Lifetime }

    /// <summary>Resultado da validação da chave.</summary>
    internal sealed class LicenseValidationResult
    {
        /// <summary>
        /// True only for a signed, correctly versioned key whose machine check passed and, if
        /// temporary, has not yet expired.
        /// </summary>
        public bool IsValid;
        /// <summary>
        /// Set only when a signed temporary key is past its expiry. IsValid is then false.
        /// </summary>
        public bool IsExpired;
        public bool IsHwidLocked;
        public LicenseKeyType Type;
        /// <summary>
        /// DateTime.MaxValue for lifetime keys. Left at default when validation failed before the
        /// expiry was read.
        /// </summary>
        public DateTime ExpiresUtc;
        /// <summary>
        /// The key after whitespace removal and prefix case fix. It is set even when validation
        /// fails.
        /// </summary>
        public string NormalizedKey;
        public string ErrorMessage;

        /// <summary>Retorna texto formatado curto do status da licença.</summary>
        public string FormatShortStatus()
        {
            // Invalid results return here before any clock lookup.
            if (!IsValid)
            {
                return "Sem licença ativa";
            }

            // Lifetime keys are reported without touching the clock, since their ExpiresUtc is a
            // placeholder.
            if (Type == LicenseKeyType.Lifetime)
            {
                return IsHwidLocked ? "Key Vitalícia (este PC)" : "Key Vitalícia";
            }

            // Uses the same effective clock as validation but never goes online, so calling this
            // from UI code does not block.
            DateTime now = LicenseSystem.GetCachedEffectiveUtcNow();
            TimeSpan span = ExpiresUtc - now;

            // A key that passed validation can still run out while the program is open; this
            // catches that.
            if (span.TotalSeconds <= 0)
            {
                return "Key expirada";
            }

            // Example: 2 days 5 hours 30 minutes left gives TotalDays 2.23, floored to 2, and
            // Hours 5, giving "2d 5h".
            if (span.TotalDays >= 1)
            {
                int d = (int)Math.Floor(span.TotalDays);
                int h = span.Hours;
                return String.Format("Key Temporária • {0}d {1}h restantes", d, h);
            }
            // Between one hour and one day, whole hours plus the minutes component are shown. For
            // example, 3h 20m gives "3h 20min".
            if (span.TotalHours >= 1)
            {
                int h = (int)Math.Floor(span.TotalHours);
                int m = span.Minutes;
                return String.Format("Key Temporária • {0}h {1}min restantes", h, m);
            }
            else
            {
                // Rounds up and never goes below 1, so 10 seconds left reads "1 min" rather than
                // "0 min".
                int m = Math.Max(1, (int)Math.Ceiling(span.TotalMinutes));
                return String.Format("Key Temporária • {0} min restantes", m);
            }
        }
    }

    /// <summary>Armazenamento local seguro com pasta e arquivos ocultos.</summary>
    internal static class LicenseStorage
    {
        /// <summary>
        /// Folder under the roaming application data path, so settings and the clock file are per
        /// Windows user. It is recomputed on every access.
        /// </summary>
        public static string ConfigDirPath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "CymeRa");
            }
        }

        public static string ConfigFilePath
        {
            get { return Path.Combine(ConfigDirPath, "settings.cfg"); }
        }

        public static string ClockFilePath
        {
            get { return Path.Combine(ConfigDirPath, "clock.dat"); }
        }

        /// <summary>
        /// Parses simple "name=value" lines and only acts on LicenseKey and DarkMode. Returns the
        /// key and sets the theme through the out parameter.
        /// </summary>
        public static string LoadSavedLicenseKey(out bool isDarkMode)
        {
            // Dark mode is the default whenever the file is missing, unreadable or has no DarkMode
            // line.
            isDarkMode = true;
            try
            {
                if (!File.Exists(ConfigFilePath))
                {
                    return "";
                }

                string[] lines = File.ReadAllLines(ConfigFilePath, System.Text.Encoding.UTF8);
                string key = "";
                for (int i = 0; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    // Lines with no '=' or with '=' as the first character are skipped. Names and
                    // values are trimmed.
                    if (eq > 0)
                    {
                        string k = lines[i].Substring(0, eq).Trim();
                        string v = lines[i].Substring(eq + 1).Trim();
                        // Names are matched case-sensitively. If a name repeats, the last line
                        // wins.
                        if (k == "LicenseKey")
                        {
                            key = v;
                        }
                        else if (k == "DarkMode")
                        {
                            // Only the exact value "1" means dark. Any other value, including
                            // "true", selects light.
                            isDarkMode = (v == "1");
                        }
                    }
                }
                return key;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Rewrites the settings file while keeping unrelated lines and their order. Existing
        /// LicenseKey and DarkMode lines are replaced in place.
        /// </summary>
        public static void SaveLicenseKeyAndTheme(string licenseKey, bool isDarkMode)
        {
            try
            {
                // The folder is created on first save; loading never creates it.
                if (!Directory.Exists(ConfigDirPath))
                {
                    Directory.CreateDirectory(ConfigDirPath);
                }

                // Salva todas as configurações no mesmo arquivo para evitar conflitos
                // Lê as configurações existentes
                var settings = new System.Collections.Generic.List<string>();
                // These flags decide whether the two entries must be appended after copying the
                // existing lines.
                bool keyFound = false;
                bool themeFound = false;

                if (File.Exists(ConfigFilePath))
                {
                    string[] existingLines = File.ReadAllLines(ConfigFilePath, System.Text.Encoding.UTF8);
                    foreach (string line in existingLines)
                    {
                        int eqIndex = line.IndexOf('=');
                        if (eqIndex > 0)
                        {
                            string key = line.Substring(0, eqIndex).Trim();
                            // Every occurrence of a known name is replaced with the new value, so
                            // duplicate lines are kept as duplicates with identical values.
                            if (key == "LicenseKey")
                            {
                                settings.Add("LicenseKey=" + (licenseKey ?? ""));
                                keyFound = true;
                            }
                            else if (key == "DarkMode")
                            {
                                settings.Add("DarkMode=" + (isDarkMode ? "1" : "0"));
                                themeFound = true;
                            }
                            else
                            {
                                // Unknown settings and lines without '=' are copied as they were,
                                // so other data in the file survives a save.
                                settings.Add(line);
                            }
                        }
                        else
                        {
                            settings.Add(line);
                        }
                    }
                }

                // Adiciona o tema se não foi encontrado
                if (!themeFound)
                {
                    // On a fresh file the theme line is written first, then the key line.
                    settings.Add("DarkMode=" + (isDarkMode ? "1" : "0"));
                }

                // Adiciona a chave se não foi encontrada
                if (!keyFound)
                {
                    // A null key is written as an empty value, which the loader then reads as "no
                    // saved key".
                    settings.Add("LicenseKey=" + (licenseKey ?? ""));
                }

                // The whole file is rewritten in one call, and any IO error is swallowed by the
                // catch below.
                File.WriteAllLines(ConfigFilePath, settings.ToArray(), System.Text.Encoding.UTF8);
            }
            catch
            {
                // silencia erros de IO na configuração
            }
        }
    }

    /// <summary>
    /// Sistema de segurança:
    /// - HWID baseado em MachineGuid do registro + SHA-256 truncado.
    /// - Assinatura ECDSA P-256 (chave pública Base64, sem URL/servidor).
    /// - Estrutura da chave (sem credenciais embarcadas):
    ///     payload(22 bytes):
    ///         [version=1][type 1=temporária 2=vitalícia][flags HWID][exp_unix int64 LE][hwid_hash8]
    ///     assinatura: 64 bytes (ECDSA r||s, padding-free)
    /// - Relógio monotônico:
    ///     Se DateTime.UtcNow < todo "last seen" (marca em clock.dat, registry e último UTC obtido
    ///     de internet em horários de sucesso passados), considera relógio adulterado.
    /// </summary>
    internal static class LicenseSystem
    {
        private const string PUBLIC_KEY_BASE64 = "RUNTMSAAAACpAHMQcoiDRLZi+DHXKV1sr1ozr9FyuYZWQ8v3VZ4jpeLkxDyfoX2R6dUb9AhXVPbxeXYd/8FyEE/iEruyW2F1";

        /// <summary>
        /// The decoded key is exactly this payload followed by the signature: 22 + 64 = 86 bytes
        /// (TOTAL_LEN).
        /// </summary>
        private const int PAYLOAD_LEN = 22;
        private const int SIG_LEN = 64;
        private const int TOTAL_LEN = 86;

        /// <summary>
        /// Payload byte 0 must equal this, or the key is rejected after its signature is checked.
        /// </summary>
        private const byte FORMAT_VERSION = 1;
        private const byte TYPE_TEMPORARY = 1;
        private const byte TYPE_LIFETIME = 2;
        /// <summary>
        /// Bit 0 of payload byte 2. When set, the hash in bytes 11–18 must match this machine.
        /// </summary>
        private const byte FLAG_HWID_LOCKED = 0x01;

        /// <summary>
        /// Registry location under the current user where the clock mark is mirrored beside
        /// clock.dat.
        /// </summary>
        private const string CLOCK_REG_PATH = @"Software\CymeRa";
        private const string CLOCK_REG_VALUE = "ClockMark";

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Guards the three cached fields below, which are shared between UI-thread validation and
        /// the thread-pool refresh.
        /// </summary>
        private static readonly object clockLock = new object();
        /// <summary>
        /// Last Unix time read from a web Date header. 0 means no successful fetch yet.
        /// </summary>
        private static long cachedNetUtc = 0;
        /// <summary>
        /// Environment.TickCount in milliseconds at the moment cachedNetUtc was stored, used to age
        /// it forward.
        /// </summary>
        private static long cachedNetCheckedTicks = 0;
        /// <summary>
        /// Highest trusted Unix time seen in this process. Reads and writes of the persisted mark
        /// both raise it.
        /// </summary>
        private static long cachedHighWaterUtc = 0;

        /// <summary>Retorna ID do PC usando MachineGuid do Windows (registro).</summary>
        public static string GetMachineHwid()
        {
            // Tenta ler MachineGuid do registro
            string rawGuid = "";
            // Reads the machine's MachineGuid through the 64-bit registry view, so 32-bit and
            // 64-bit builds see the same value.
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    using (Microsoft.Win32.RegistryKey cryptoKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    {
                        if (cryptoKey != null)
                        {
                            object val = cryptoKey.GetValue("MachineGuid");
                            if (val != null)
                            {
                                rawGuid = val.ToString().Trim();
                            }
                        }
                    }
                }
            }
            catch { /* Ignora */ }

            // Se o registro falhar (ou estiver vazio), usa MachineName e Processors como fallback
            if (String.IsNullOrEmpty(rawGuid))
            {
                // The fallback changes if the computer name, processor count or OS version string
                // changes, and the ID changes with it.
                rawGuid = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.VersionString;
            }

            // Hash SHA-256 de 8 bytes do MachineGuid formatado como HWID
            using (SHA256 sha = SHA256.Create())
            {
                // The raw value is uppercased before hashing, so the case of the GUID does not
                // affect the ID.
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("NPA-PC-ID-V1:" + rawGuid.ToUpperInvariant()));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(19);
                for (int i = 0; i < 8; i++)
                {
                    // Eight bytes give 16 hex digits with a dash after every two bytes, such as
                    // "AB12-CD34-EF56-7890", which is 19 characters.
                    if (i > 0 && i % 2 == 0) sb.Append('-');
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>Normaliza texto digitado do HWID em formato XXXX-XXXX-XXXX-XXXX (16 hex).</summary>
        public static string NormalizeHwid(string input)
        {
            // Keeps only hex digits and drops everything else, then requires exactly 16. For
            // example, "ab12 cd34.ef56 7890" becomes "AB12-CD34-EF56-7890".
            if (String.IsNullOrEmpty(input)) return "";
            System.Text.StringBuilder hex = new System.Text.StringBuilder(16);
            for (int i = 0; i < input.Length; i++)
            {
                char c = Char.ToUpperInvariant(input[i]);
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')) hex.Append(c);
            }
            if (hex.Length != 16) return "";
            string s = hex.ToString();
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
        }

        /// <summary>
        /// Hashes the normalized machine ID with a different prefix than GetMachineHwid uses, so
        /// the embedded 8 bytes are not the displayed ID bytes.
        /// </summary>
        private static byte[] ComputeHwidHash8(string normalizedHwid)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] full = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("NPA-HWID-V1:" + normalizedHwid));
                byte[] h = new byte[8];
                Buffer.BlockCopy(full, 0, h, 0, 8);
                return h;
            }
        }

        /// <summary>
        /// Truncates to whole seconds from the local system clock, which the user can change.
        /// </summary>
        private static long CurrentLocalUnixUtc()
        {
            return (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// Produces "seconds:hex", where the hex is the first 8 bytes of SHA-256 over a prefixed
        /// copy of the number. A hand-edited number no longer matches its hex.
        /// </summary>
        private static string EncodeClockRecord(long unixUtc)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] mac = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("NPA-CLK-V1:" + unixUtc.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                System.Text.StringBuilder sb = new System.Text.StringBuilder(16);
                for (int i = 0; i < 8; i++) sb.Append(mac[i].ToString("x2"));
                return unixUtc.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + sb.ToString();
            }
        }

        /// <summary>
        /// Returns 0 for anything malformed, so an unreadable mark never raises the effective time.
        /// </summary>
        private static long DecodeClockRecord(string raw)
        {
            if (String.IsNullOrEmpty(raw)) return 0;
            string[] parts = raw.Trim().Split(':');
            if (parts.Length != 2) return 0;
            long v;
            if (!Int64.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                return 0;
            // Values before 1,700,000,000 seconds are treated as no mark at all.
            if (v < 1700000000) return 0;
            string expected = EncodeClockRecord(v);
            // Rebuilds the record from the parsed number and requires an exact ordinal match with
            // the trimmed input. This also rejects forms such as "+123" or leading zeros.
            if (!String.Equals(raw.Trim(), expected, StringComparison.Ordinal)) return 0;
            return v;
        }

        /// <summary>
        /// Takes the highest of the in-memory mark, the file record and the registry record. Each
        /// source is read independently, so losing one still leaves the others.
        /// </summary>
        private static long ReadPersistedHighWaterMark()
        {
            long best = cachedHighWaterUtc;
            try
            {
                if (File.Exists(LicenseStorage.ClockFilePath))
                {
                    long fromFile = DecodeClockRecord(File.ReadAllText(LicenseStorage.ClockFilePath, System.Text.Encoding.UTF8));
                    if (fromFile > best) best = fromFile;
                }
            }
            catch { }
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CLOCK_REG_PATH, false))
                {
                    if (key != null)
                    {
                        object val = key.GetValue(CLOCK_REG_VALUE);
                        if (val != null)
                        {
                            long fromReg = DecodeClockRecord(val.ToString());
                            if (fromReg > best) best = fromReg;
                        }
                    }
                }
            }
            catch { }
            // Also raises the process-wide cache, so a later write of a smaller value is skipped.
            cachedHighWaterUtc = best;
            return best;
        }

        /// <summary>
        /// Writes only when the value exceeds the cached mark, which keeps the stored mark from
        /// ever moving backwards within a process.
        /// </summary>
        private static void WritePersistedHighWaterMark(long unixUtc)
        {
            if (unixUtc <= cachedHighWaterUtc) return;
            // The cache is updated before the writes, so even if both writes fail the higher mark
            // holds for this process.
            cachedHighWaterUtc = unixUtc;
            string enc = EncodeClockRecord(unixUtc);
            try
            {
                if (!Directory.Exists(LicenseStorage.ConfigDirPath)) Directory.CreateDirectory(LicenseStorage.ConfigDirPath);
                File.WriteAllText(LicenseStorage.ClockFilePath, enc, System.Text.Encoding.UTF8);
            }
            catch { }
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CLOCK_REG_PATH))
                {
                    if (key != null) key.SetValue(CLOCK_REG_VALUE, enc, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks two public HTTPS endpoints for their Date header and returns the first plausible
        /// Unix time, or 0 if both fail.
        /// </summary>
        private static long TryFetchInternetUnixUtc()
        {
            // Candidatos confiáveis que retornam cabeçalho Date rápido
            string[] probes = new string[] {
                "https://www.cloudflare.com/",
                "https://www.google.com/generate_204"
            };

            for (int i = 0; i < probes.Length; i++)
            {
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(probes[i]);
                    // HEAD requests only the headers. With a 1.8-second timeout per probe, a fully
                    // offline lookup takes roughly two timeouts.
                    req.Method = "HEAD";
                    req.Timeout = 1800;
                    req.ReadWriteTimeout = 1800;
                    // Redirects are not followed, so the Date header comes from the first
                    // response.
                    req.AllowAutoRedirect = false;
                    req.Proxy = System.Net.WebRequest.DefaultWebProxy;

                    using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                    {
                        string dateHeader = resp.Headers["Date"];
                        DateTime parsed;
                        // Format "r" is the RFC 1123 HTTP date form. The style flags keep the
                        // parsed value in UTC.
                        if (!String.IsNullOrEmpty(dateHeader) && DateTime.TryParseExact(dateHeader, "r", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
                        {
                            long u = (long)(parsed - UnixEpoch).TotalSeconds;
                            // Rejects clearly wrong server times using the same lower bound as the
                            // stored clock marks.
                            if (u > 1700000000) return u;
                        }
                    }
                }
                catch { /* Ignora */ }
            }
            return 0;
        }

        /// <summary>
        /// Queues the web lookup on the thread pool and returns at once. Results appear in the
        /// cache later and are used by subsequent validations.
        /// </summary>
        public static void RefreshInternetTimeAsync()
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object param)
            {
                try
                {
                    long t = TryFetchInternetUnixUtc();
                    if (t > 0)
                    {
                        // The same lock as GetEffectiveUnixUtc, so readers never see cachedNetUtc
                        // and its tick stamp out of step.
                        lock (clockLock)
                        {
                            cachedNetUtc = t;
                            cachedNetCheckedTicks = Environment.TickCount;
                            long high = ReadPersistedHighWaterMark();
                            if (t > high) WritePersistedHighWaterMark(t);
                        }
                    }
                }
                catch { /* Ignora */ }
            });
        }

        /// <summary>
        /// Wraps GetEffectiveUnixUtc with network lookup off and discards the tamper flag, for
        /// display-only use.
        /// </summary>
        public static DateTime GetCachedEffectiveUtcNow()
        {
            bool tampered;
            long u = GetEffectiveUnixUtc(false, out tampered);
            return UnixEpoch.AddSeconds(u);
        }

        /// <summary>Retorna o melhor tempo UTC seguro, incluindo a detecção de adulteração do relógio.</summary>
        private static long GetEffectiveUnixUtc(bool allowInternetLookup, out bool clockTampered)
        {
            // Combines the local clock, the persisted high-water mark and the web time aged by
            // elapsed ticks, and returns their maximum.
            clockTampered = false;
            long local = CurrentLocalUnixUtc();

            lock (clockLock)
            {
                long high = ReadPersistedHighWaterMark();
                long netView = 0;
                if (allowInternetLookup)
                {
                    // A web lookup happens only when no web time is cached or the cache is older
                    // than 300,000 ms (5 minutes). That lookup runs while holding the lock.
                    bool need = cachedNetUtc == 0 || (Environment.TickCount - cachedNetCheckedTicks) > (5 * 60 * 1000);
                    if (need)
                    {
                        long fresh = TryFetchInternetUnixUtc();
                        if (fresh > 0)
                        {
                            cachedNetUtc = fresh;
                            cachedNetCheckedTicks = Environment.TickCount;
                        }
                    }
                }
                if (cachedNetUtc > 0)
                {
                    // Ages the cached web time by whole seconds since it was fetched, with a
                    // negative interval clamped to 0. Example: 1,800,000,000 fetched 120 s ago
                    // gives 1,800,000,120.
                    long elapsed = Math.Max(0L, (Environment.TickCount - cachedNetCheckedTicks) / 1000);
                    netView = cachedNetUtc + elapsed;
                }

                // The local clock may run up to 900 seconds behind web time and up to 600 seconds
                // behind the stored mark before it counts as tampered.
                if (netView > 0 && local + 900 < netView) clockTampered = true;
                // Example: local 1,800,000,000 against a mark of 1,800,001,000 gives 1,800,000,600
                // < 1,800,001,000, so tampered is set.
                if (high > 0 && local + 600 < high) clockTampered = true;

                // Even when tampering is detected, the later time wins, so setting the clock back
                // cannot extend a temporary key.
                long best = local;
                if (high > best) best = high;
                if (netView > best) best = netView;
                // Persists the new maximum so later runs start from at least this time.
                if (best > high) WritePersistedHighWaterMark(best);
                return best;
            }
        }

        /// <summary>Limpa a chave do texto colado.</summary>
        private static string CleanRawKey(string rawKey)
        {
            // Removes every whitespace character, including ones inside the key, so keys pasted
            // with line breaks still decode.
            if (String.IsNullOrEmpty(rawKey)) return "";
            System.Text.StringBuilder cleaned = new System.Text.StringBuilder(rawKey.Length);
            for (int i = 0; i < rawKey.Length; i++)
            {
                char c = rawKey[i];
                if (!Char.IsWhiteSpace(c)) cleaned.Append(c);
            }
            string s = cleaned.ToString();
            // Only the prefix is case-fixed. The rest is Base64url, where case matters.
            if (s.StartsWith("npa-", StringComparison.OrdinalIgnoreCase)) s = "NPA-" + s.Substring(4);
            return s;
        }

        /// <summary>Base64url sem padding.</summary>
        private static byte[] DecodeBase64Url(string input)
        {
            // Maps the URL-safe alphabet back to standard Base64 and restores the padding.
            string b64 = input.Replace('-', '+').Replace('_', '/');
            // Example: 86 bytes encode to 115 characters, and 115 % 4 = 3, so one "=" is added. A
            // remainder of 1 cannot be valid, so null is returned.
            int pad = b64.Length % 4;
            if (pad == 2) b64 += "==";
            else if (pad == 3) b64 += "=";
            else if (pad != 0) return null;
            return Convert.FromBase64String(b64);
        }

        /// <summary>Valida a chave com a chave pública e confere o HWID do PC.</summary>
        public static LicenseValidationResult ValidateKey(string rawKey, string machineHwid, bool allowInternetLookup)
        {
            // Every failure path returns this object with IsValid false and ErrorMessage set.
            // NormalizedKey is filled first, so it is present on every result.
            LicenseValidationResult result = new LicenseValidationResult();
            string cleaned = CleanRawKey(rawKey);
            result.NormalizedKey = cleaned;

            if (String.IsNullOrEmpty(cleaned))
            {
                result.ErrorMessage = "Cole a sua key para continuar.";
                return result;
            }

            if (!cleaned.StartsWith("NPA-", StringComparison.Ordinal))
            {
                result.ErrorMessage = "Formato de key inválido. A key deve começar com 'NPA-'.";
                return result;
            }

            byte[] data;
            try
            {
                // Convert.FromBase64String throws on invalid characters, which the catch turns
                // into the "incomplete key" message.
                data = DecodeBase64Url(cleaned.Substring(4));
            }
            catch
            {
                result.ErrorMessage = "Key inválida ou incompleta. Copie todos os caracteres da key.";
                return result;
            }

            // A null here means an impossible length remainder. Any length other than 86 bytes is
            // also rejected.
            if (data == null || data.Length != TOTAL_LEN)
            {
                result.ErrorMessage = "Key inválida ou corrompida. Verifique se copiou a key inteira.";
                return result;
            }

            // Bytes 0–21 are the signed payload and bytes 22–85 are the raw 64-byte r||s
            // signature.
            byte[] payload = new byte[PAYLOAD_LEN];
            byte[] signature = new byte[SIG_LEN];
            Buffer.BlockCopy(data, 0, payload, 0, PAYLOAD_LEN);
            Buffer.BlockCopy(data, PAYLOAD_LEN, signature, 0, SIG_LEN);

            byte[] publicKeyBlob;
            try
            {
                // The embedded key is imported in the CNG ECC public blob format and used only to
                // verify signatures.
                publicKeyBlob = Convert.FromBase64String(PUBLIC_KEY_BASE64);
                using (System.Security.Cryptography.CngKey ck = System.Security.Cryptography.CngKey.Import(publicKeyBlob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (System.Security.Cryptography.ECDsaCng ecdsa = new System.Security.Cryptography.ECDsaCng(ck))
                {
                    // VerifyData hashes the payload with SHA-256 before checking the signature, so
                    // the signer must have used the same hash.
                    ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                    // The signature is checked before any payload field is read, so version, type,
                    // flags and expiry are acted on only once they are known to be signed.
                    if (!ecdsa.VerifyData(payload, signature))
                    {
                        result.ErrorMessage = "Key inválida. Esta chave não foi emitida oficialmente.";
                        return result;
                    }
                }
            }
            catch
            {
                result.ErrorMessage = "Não foi possível verificar a assinatura da key neste PC.";
                return result;
            }

            // Byte 0 holds the format version.
            if (payload[0] != FORMAT_VERSION)
            {
                result.ErrorMessage = "Versão da key incompatível com este aplicativo.";
                return result;
            }

            byte type = payload[1];
            byte flags = payload[2];
            // Bytes 1 and 2 hold the key type and the flag bits.
            bool hwidLocked = (flags & FLAG_HWID_LOCKED) != 0;

            if (hwidLocked)
            {
                // The ID from GetMachineHwid is reformatted and then hashed the same way the
                // issuer is expected to have hashed it.
                string normalizedCurrent = NormalizeHwid(machineHwid);
                byte[] storedHash = ComputeHwidHash8(normalizedCurrent);
                for (int i = 0; i < 8; i++)
                {
                    // Payload bytes 11–18 hold the machine hash. The first mismatching byte
                    // rejects the key. Bytes 19–21 are not read here.
                    if (payload[11 + i] != storedHash[i])
                    {
                        result.ErrorMessage = "Esta key é exclusiva de outro computador. Envie o ID deste PC ao administrador.";
                        return result;
                    }
                }
            }

            // Lifetime keys skip the clock entirely, so the time checks and web lookups never
            // apply to them.
            if (type == TYPE_LIFETIME)
            {
                result.IsValid = true;
                result.Type = LicenseKeyType.Lifetime;
                result.IsHwidLocked = hwidLocked;
                // MaxValue marks "never expires". FormatShortStatus returns before using it.
                result.ExpiresUtc = DateTime.MaxValue;
                return result;
            }

            if (type == TYPE_TEMPORARY)
            {
                // Bytes 3–10 hold the expiry as Unix seconds, read by BitConverter in the
                // platform's byte order.
                long expiresUnix = BitConverter.ToInt64(payload, 3);
                DateTime expiresDate = UnixEpoch.AddSeconds(expiresUnix);

                bool tampered;
                // This call may also raise the stored clock mark, even when the key then turns out
                // to be expired.
                long effectiveUnix = GetEffectiveUnixUtc(allowInternetLookup, out tampered);

                // ">=" means a key is already expired at its exact expiry second.
                if (effectiveUnix >= expiresUnix)
                {
                    result.IsValid = false;
                    result.IsExpired = true;
                    result.Type = LicenseKeyType.Temporary;
                    result.IsHwidLocked = hwidLocked;
                    result.ExpiresUtc = expiresDate;
                    DateTime dispLocal = expiresDate.ToLocalTime();
                    // The expiry is shown in local time. The wording changes when the local clock
                    // was found behind the trusted time.
                    result.ErrorMessage = tampered
                        ? String.Format("Key expirada em {0:dd/MM/yyyy HH:mm} (horário verificado).", dispLocal)
                        : String.Format("Esta key temporária expirou em {0:dd/MM/yyyy HH:mm}.", dispLocal);
                    return result;
                }

                // The key is valid only as of this check. FormatShortStatus re-checks the
                // remaining time each time it is called.
                result.IsValid = true;
                result.Type = LicenseKeyType.Temporary;
                result.IsHwidLocked = hwidLocked;
                result.ExpiresUtc = expiresDate;
                return result;
            }

            // Reached for any signed type byte other than 1 or 2. IsValid stays false.
            result.ErrorMessage = "Tipo de key desconhecido.";
            return result;
        }
    }
}
