/*
 * Derives a per-machine installation ID and its matching registration code from truncated SHA-256
 * hashes, and keeps the entered code and a trial-launch counter under a per-user registry key. The
 * registered flag is never stored; GetState recomputes the expected code from the current ID and
 * compares it with the saved one on every read. Changing either hash input or the grouping
 * therefore invalidates every code already issued.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Lanreria.Firpta
{
    public class LicenseState
    {
        public bool IsRegistered { get; set; }
        public int TrialLaunchesUsed { get; set; }
        public string InstallationId { get; set; }
        public LicenseState()
        {
            InstallationId = "";
        }
    }

    public static class LicenseManager
    {
        public const int MaxTrialLaunches = 5;
        private const string RegPath = @"Software\LANRERIA\FIRPTA Withholding Software";
        private const string ProductSalt = "PRODUCT-SALT-PLACEHOLDER";
        private const string RegistrationSecret = "REGISTRATION-SECRET-PLACEHOLDER";

        public static string GetInstallationId()
        {
            string machine = "";
            try
            {
                object o = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "");
                machine = o == null ? "" : o.ToString();
            }
            catch
            {
                machine = "";
            }

            // If MachineGuid is missing, blank or unreadable, the machine and user names are used
            // instead, so the ID then changes when either is renamed.
            if (machine.Length == 0)
            {
                machine = Environment.MachineName + "|" + Environment.UserName;
            }

            // Only 20 of the 64 hex digits are kept and upper-cased, then grouped:
            // "1a2b3c4d5e6f7a8b9c0d" becomes "1A2B3-C4D5E-6F7A8-B9C0D".
            string hash = HashHex(ProductSalt + "|" + machine).Substring(0, 20).ToUpperInvariant();
            return Group(hash, 5);
        }

        public static string ExpectedRegistrationCode(string installationId)
        {
            string id = Normalize(installationId);
            string hash = HashHex(RegistrationSecret + "|" + id).Substring(0, 20).ToUpperInvariant();
            return Group(hash, 5);
        }

        public static bool Register(string code)
        {
            // Both sides are normalized, so dashes, spaces and case are ignored; the code is
            // checked against this machine's current ID.
            if (Normalize(code) != Normalize(ExpectedRegistrationCode(GetInstallationId())))
            {
                return false;
            }

            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath);
            key.SetValue("RegistrationCode", Normalize(code), RegistryValueKind.String);
            key.Close();
            return true;
        }

        public static LicenseState LoadAndIncrementTrial()
        {
            LicenseState state = GetState();
            if (!state.IsRegistered)
            {
                // No limit is checked here; the count rises past MaxTrialLaunches and callers
                // decide what to do.
                int next = state.TrialLaunchesUsed + 1;
                RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath);
                key.SetValue("TrialLaunches", next, RegistryValueKind.DWord);
                key.Close();
                state.TrialLaunchesUsed = next;
            }
            return state;
        }

        public static LicenseState GetState()
        {
            LicenseState state = new LicenseState();
            state.InstallationId = GetInstallationId();
            // CreateSubKey opens or creates the key, so a first run reads the defaults "" and 0.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath);
            object codeObj = key.GetValue("RegistrationCode", "");
            object launchesObj = key.GetValue("TrialLaunches", 0);

            string code = codeObj == null ? "" : codeObj.ToString();
            int launches = 0;
            // A stored value that cannot convert to an int resets the count to 0.
            try { launches = Convert.ToInt32(launchesObj); } catch { launches = 0; }

            state.IsRegistered = Normalize(code) == Normalize(ExpectedRegistrationCode(state.InstallationId));
            state.TrialLaunchesUsed = launches;
            key.Close();
            return state;
        }

        private static string HashHex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static string Normalize(string s)
        {
            if (s == null) return "";
            return s.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// With n 5, a dash is inserted before characters 5, 10 and 15, giving four groups and no
        /// trailing dash.
        /// </summary>
        private static string Group(string s, int n)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && i % n == 0) sb.Append("-");
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
