/*
 * Decides whether the application may run, based on a trial window counted from first run and an
 * optional per-machine activation key. State is kept twice: as JSON encrypted with DPAPI for the
 * current user in a file, and as string values under a current-user registry key, each copy signed
 * with HMAC-SHA256 over its fields. GetStatus loads or creates the store, then rejects it when the
 * signature, machine code, clock or registry copy disagree. Activate checks a key against
 * GenerateActivationKey and rewrites both copies through SaveStore, which re-signs before writing.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using StreamCam.Models;

namespace StreamCam.Services.Licensing;

public sealed class AppLicenseManager
{
    /// <summary>
    /// Length of the trial in days, counted from the stored FirstRunUtc.
    /// </summary>
    public const int TrialDays = 14;

    private const string ProductName = "EasyVision";
    private const string LicenseSecret = "LICENSE-SECRET-PLACEHOLDER";
    private const string RegistryPath = @"Software\EasyVision\License";
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("EasyVision-License-Store-v2");
    /// <summary>
    /// Encrypted store file; SaveStore overwrites it whole on each save.
    /// </summary>
    private readonly string _storePath = Path.Combine(AppPaths.AppDataFolder, "license.dat");

    /// <summary>
    /// LoadOrCreateStore may itself write the file and registry before validation here. A store
    /// from CreateInvalidStore has an empty signature, so it fails the first check below.
    /// </summary>
    public LicenseStatus GetStatus()
    {
        var store = LoadOrCreateStore();
        var machineCode = GetMachineCode();

        // Any failed check voids both trial and activation. A LastSeenUtc more than ten minutes
        // past now means the clock reads earlier than at the last save; the margin tolerates small
        // adjustments.
        if (!IsStoreSignatureValid(store) ||
            !string.Equals(store.MachineCode, machineCode, StringComparison.OrdinalIgnoreCase) ||
            store.LastSeenUtc > DateTime.UtcNow.AddMinutes(10) ||
            !IsRegistryFingerprintValid(store))
        {
            return new LicenseStatus
            {
                MachineCode = machineCode,
                IsActivated = false,
                IsTrialActive = false,
                TrialDaysRemaining = 0,
                TrialExpiresUtc = DateTime.UtcNow,
                Message = "License data was modified. Activation is required."
            };
        }

        var isActivated = store.Activated && IsActivationKeyValid(machineCode, store.ActivationKey);
        var expiresUtc = store.FirstRunUtc.AddDays(TrialDays);
        // Days round up: 13.2 days left gives 14, and a past expiry gives 0 through Math.Max.
        var trialDays = Math.Max(0, (int)Math.Ceiling((expiresUtc - DateTime.UtcNow).TotalDays));
        // At the exact expiry instant the trial still counts as active while trialDays is already
        // 0.
        var trialActive = DateTime.UtcNow <= expiresUtc;

        // Only a running trial advances LastSeenUtc, keeping the clock check above current;
        // activated or expired stores are not rewritten here.
        if (!isActivated && trialActive)
        {
            store.LastSeenUtc = DateTime.UtcNow;
            SaveStore(store);
        }

        return new LicenseStatus
        {
            MachineCode = machineCode,
            IsActivated = isActivated,
            IsTrialActive = trialActive,
            TrialDaysRemaining = isActivated ? int.MaxValue : trialDays,
            TrialExpiresUtc = expiresUtc,
            Message = isActivated
                ? "Activated"
                : trialActive
                    ? $"Trial active - {trialDays} day(s) remaining"
                    : "Trial expired - activation required"
        };
    }

    /// <summary>
    /// The key is validated before the store is touched, so a wrong key leaves file and registry
    /// unchanged. A null key becomes empty, which cannot match the 29-character generated key.
    /// </summary>
    public bool Activate(string? activationKey, out string message)
    {
        var machineCode = GetMachineCode();
        var normalized = NormalizeActivationKey(activationKey ?? string.Empty);

        if (!IsActivationKeyValid(machineCode, normalized))
        {
            message = "Invalid activation key for this machine.";
            return false;
        }

        var store = LoadOrCreateStore();
        // MachineCode is set to this machine so later machine checks in GetStatus match;
        // FirstRunUtc stays as loaded.
        store.MachineCode = machineCode;
        store.Activated = true;
        store.ActivationKey = normalized;
        store.LastSeenUtc = DateTime.UtcNow;
        SaveStore(store);

        message = "Activation completed successfully.";
        return true;
    }

    /// <summary>
    /// A key is the first 24 hex characters of an HMAC over a fixed prefix, the product name
    /// constant and the normalized machine code. These are grouped as six hyphen-joined blocks of
    /// four, giving 29 characters.
    /// </summary>
    public static string GenerateActivationKey(string machineCode)
    {
        var normalizedMachine = NormalizeMachineCode(machineCode);
        var hash = HmacBytes($"ACTIVATE|{ProductName}|{normalizedMachine}");
        var hex = Convert.ToHexString(hash)[..24];
        return string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Drops non-alphanumeric characters, uppercases the rest and regroups in blocks of four, so
    /// "ab12 cd34-ef" becomes "AB12-CD34-EF". Input of four or fewer characters comes back
    /// ungrouped.
    /// </summary>
    public static string NormalizeActivationKey(string activationKey)
    {
        var compact = new string(activationKey.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (compact.Length <= 4)
        {
            return compact;
        }

        return string.Join("-", Enumerable.Range(0, (compact.Length + 3) / 4)
            .Select(i => compact.Substring(i * 4, Math.Min(4, compact.Length - i * 4))));
    }

    /// <summary>
    /// Normalizing the provided key makes differences of case, spacing or hyphen placement
    /// irrelevant. FixedTimeEquals returns false when the byte lengths differ.
    /// </summary>
    private static bool IsActivationKeyValid(string machineCode, string activationKey)
    {
        var expected = GenerateActivationKey(machineCode);
        var provided = NormalizeActivationKey(activationKey);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(provided));
    }

    /// <summary>
    /// Prefers the decrypted file and falls back to the registry copy. It builds a fresh store with
    /// FirstRunUtc set to now only when neither yields a store.
    /// </summary>
    private LicenseStore LoadOrCreateStore()
    {
        var machineCode = GetMachineCode();

        // The registry fingerprint is the recovery source when the encrypted
        // file is removed.
        var registryStore = LoadRegistryFingerprint(machineCode);

        if (File.Exists(_storePath))
        {
            try
            {
                var encrypted = File.ReadAllBytes(_storePath);
                var json = DecryptStore(encrypted);
                var existing = JsonSerializer.Deserialize<LicenseStore>(json);
                if (existing is not null)
                {
                    // The registry is seeded from the file only when its key is absent; an invalid
                    // registry copy is left for IsRegistryFingerprintValid to reject.
                    if (registryStore is null)
                    {
                        SaveRegistryFingerprint(existing);
                    }

                    return existing;
                }
            }
            catch
            {
                // An unreadable, undecryptable or malformed file yields an invalid store rather
                // than a fresh trial. A file that deserializes to null falls through to the
                // registry or a new store instead.
                return CreateInvalidStore(machineCode);
            }
        }

        DeleteLegacyPlainTextLicense();

        // The recovered store may be one built by CreateInvalidStore. SaveStore re-signs it, but
        // its MaxValue LastSeenUtc still fails the clock check in GetStatus.
        if (registryStore is not null)
        {
            SaveStore(registryStore);
            return registryStore;
        }

        var store = new LicenseStore
        {
            FirstRunUtc = DateTime.UtcNow,
            LastSeenUtc = DateTime.UtcNow,
            MachineCode = machineCode,
            Activated = false,
            ActivationKey = string.Empty
        };

        SaveStore(store);
        return store;
    }

    /// <summary>
    /// The signature is computed first so the file and the registry hold the same signed fields.
    /// File write exceptions propagate, while registry failures are swallowed.
    /// </summary>
    private void SaveStore(LicenseStore store)
    {
        store.Signature = CreateStoreSignature(store);
        var json = JsonSerializer.Serialize(store);
        var encrypted = EncryptStore(json);
        File.WriteAllBytes(_storePath, encrypted);
        SaveRegistryFingerprint(store);
    }

    /// <summary>
    /// Its empty signature fails IsStoreSignatureValid. Even if it is re-signed, its LastSeenUtc of
    /// DateTime.MaxValue fails the clock check in GetStatus.
    /// </summary>
    private static LicenseStore CreateInvalidStore(string machineCode)
    {
        return new LicenseStore
        {
            FirstRunUtc = DateTime.MinValue,
            LastSeenUtc = DateTime.MaxValue,
            MachineCode = machineCode,
            Activated = false,
            ActivationKey = string.Empty,
            Signature = string.Empty
        };
    }

    /// <summary>
    /// Recomputes the HMAC over the current field values, so an edit to any signed field changes
    /// the expected hex and the comparison fails.
    /// </summary>
    private static bool IsStoreSignatureValid(LicenseStore store)
    {
        if (string.IsNullOrWhiteSpace(store.Signature))
        {
            return false;
        }

        var expected = CreateStoreSignature(store);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(store.Signature));
    }

    private static string CreateStoreSignature(LicenseStore store)
    {
        // Dates use round-trip "O" text, so registry values parsed back with RoundtripKind must
        // reproduce the same text for the signature to match.
        var payload = $"{store.FirstRunUtc:O}|{store.LastSeenUtc:O}|{store.MachineCode}|{store.Activated}|{store.ActivationKey}";
        return Convert.ToHexString(HmacBytes("STORE|" + payload));
    }

    /// <summary>
    /// Returns null only when the key is absent. Missing or unparseable values, a bad signature or
    /// any registry exception give an invalid store, which callers treat as present.
    /// </summary>
    private static LicenseStore? LoadRegistryFingerprint(string machineCode)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key is null)
            {
                return null;
            }

            var firstRun = key.GetValue("FirstRunUtc")?.ToString();
            var lastSeen = key.GetValue("LastSeenUtc")?.ToString();
            var machine = key.GetValue("MachineCode")?.ToString() ?? string.Empty;
            var activated = key.GetValue("Activated")?.ToString();
            var activationKey = key.GetValue("ActivationKey")?.ToString() ?? string.Empty;
            var signature = key.GetValue("Signature")?.ToString() ?? string.Empty;

            if (!DateTime.TryParse(firstRun, null, DateTimeStyles.RoundtripKind, out var firstRunUtc) ||
                !DateTime.TryParse(lastSeen, null, DateTimeStyles.RoundtripKind, out var lastSeenUtc) ||
                !bool.TryParse(activated, out var isActivated))
            {
                return CreateInvalidStore(machineCode);
            }

            var store = new LicenseStore
            {
                FirstRunUtc = firstRunUtc,
                LastSeenUtc = lastSeenUtc,
                MachineCode = machine,
                Activated = isActivated,
                ActivationKey = activationKey,
                Signature = signature
            };

            return IsStoreSignatureValid(store) ? store : CreateInvalidStore(machineCode);
        }
        catch
        {
            return CreateInvalidStore(machineCode);
        }
    }

    /// <summary>
    /// Writes every field as a string, with dates in "O" format and the flag as "True" or "False",
    /// matching what LoadRegistryFingerprint parses.
    /// </summary>
    private static void SaveRegistryFingerprint(LicenseStore store)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("FirstRunUtc", store.FirstRunUtc.ToString("O"), RegistryValueKind.String);
            key.SetValue("LastSeenUtc", store.LastSeenUtc.ToString("O"), RegistryValueKind.String);
            key.SetValue("MachineCode", store.MachineCode, RegistryValueKind.String);
            key.SetValue("Activated", store.Activated.ToString(), RegistryValueKind.String);
            key.SetValue("ActivationKey", store.ActivationKey, RegistryValueKind.String);
            key.SetValue("Signature", store.Signature, RegistryValueKind.String);
        }
        catch
        {
            // License persistence must never crash the app.
        }
    }

    /// <summary>
    /// A missing registry key is recreated from the store and accepted. Otherwise the registry copy
    /// must be validly signed and agree on machine code, first run, activation flag and key;
    /// LastSeenUtc is not compared.
    /// </summary>
    private static bool IsRegistryFingerprintValid(LicenseStore store)
    {
        var registry = LoadRegistryFingerprint(store.MachineCode);
        if (registry is null)
        {
            SaveRegistryFingerprint(store);
            return true;
        }

        return IsStoreSignatureValid(registry) &&
               string.Equals(registry.MachineCode, store.MachineCode, StringComparison.OrdinalIgnoreCase) &&
               registry.FirstRunUtc == store.FirstRunUtc &&
               registry.Activated == store.Activated &&
               string.Equals(registry.ActivationKey, store.ActivationKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DPAPI with CurrentUser scope and fixed entropy ties the file to the current Windows user. A
    /// failed Unprotect throws, and LoadOrCreateStore turns that into an invalid store.
    /// </summary>
    private static byte[] EncryptStore(string json)
    {
        return ProtectedData.Protect(Encoding.UTF8.GetBytes(json), DpapiEntropy, DataProtectionScope.CurrentUser);
    }

    private static string DecryptStore(byte[] encrypted)
    {
        var bytes = ProtectedData.Unprotect(encrypted, DpapiEntropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Both activation keys and store signatures use this key, so changing LicenseSecret
    /// invalidates every existing key and stored signature.
    /// </summary>
    private static byte[] HmacBytes(string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LicenseSecret));
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
    }

    /// <summary>
    /// Hashes machine name, Windows MachineGuid and user name with SHA-256, keeping the first 16
    /// hex characters as four hyphenated blocks. Renaming the machine or switching users therefore
    /// changes the code and fails the stored machine check.
    /// </summary>
    internal static string GetMachineCode()
    {
        var raw = $"{Environment.MachineName}|{GetWindowsMachineGuid()}|{Environment.UserName}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        var hex = Convert.ToHexString(hash)[..16];
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Uses the same compaction as NormalizeActivationKey but keeps at most four blocks (16
    /// characters); longer input is cut, and empty input gives an empty string.
    /// </summary>
    private static string NormalizeMachineCode(string machineCode)
    {
        var compact = new string(machineCode.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return string.Join("-", Enumerable.Range(0, Math.Min(4, (compact.Length + 3) / 4))
            .Select(i => compact.Substring(i * 4, Math.Min(4, compact.Length - i * 4))));
    }

    /// <summary>
    /// Falls back to fixed text when the value is missing or unreadable, so a machine code is still
    /// produced.
    /// </summary>
    private static string GetWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "unknown-machine-guid";
        }
        catch
        {
            return "unknown-machine-guid";
        }
    }

    /// <summary>
    /// Reached only when the encrypted file is absent or deserialized to null; removes plain
    /// license.json files from two locations.
    /// </summary>
    private static void DeleteLegacyPlainTextLicense()
    {
        try
        {
            var paths = new[]
            {
                Path.Combine(AppPaths.AppDataFolder, "license.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamCam", "license.json")
            };

            foreach (var path in paths)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
        catch
        {
            // Legacy cleanup should never break startup.
        }
    }

    /// <summary>
    /// Serialized to JSON for the file and mirrored field by field in the registry; Signature
    /// covers every other property.
    /// </summary>
    private sealed class LicenseStore
    {
        public DateTime FirstRunUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string MachineCode { get; set; } = string.Empty;
        public bool Activated { get; set; }
        public string ActivationKey { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
    }
}
