/*
 * Persists telemetry tokens in the Windows registry and hands them out through static properties,
 * opening a registry key afresh for every get or set. Upload grant and upload tokens live as plain
 * strings under a local-machine key that is created on first use with an explicit access list; the
 * scout token and its type number live under a per-user key, with the token encrypted through
 * DPAPI for the current user. GetUploadTokenPromoteIfNecessaryAsync ties the two machine tokens
 * together: when only a grant token is stored it is exchanged for an upload token over the
 * network, after which the grant is deleted and the new token stored.
 */
using System;
using System.Text;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Win32;
using Telemetry.Communication;

namespace Telemetry.TokenStorage
{
    public static class TokenStore
    {
        /// <summary>
        /// Machine-wide key under HKEY_LOCAL_MACHINE; EnsureTokenKey creates it with the access
        /// list from CreateRegistrySecurity.
        /// </summary>
        private const string SoftwareObrotroTelemetryTokensName = @"Software\Obrotro\Telemetry\Tokens";
        /// <summary>
        /// Per-user key under HKEY_CURRENT_USER, so each Windows account that runs the scout gets
        /// its own token and type.
        /// </summary>
        private const string ScoutTokensName = @"Software\Obrotro\Telemetry\Scout\Tokens";
        const string UploadGrantTokenName = @"UploadGrantToken";
        const string UploadTokenName = @"UploadToken";
        const string ScoutUploadTokenName = @"ScoutUploadToken";
        const string ScoutTokenTypeName = @"ScoutTokenType";

        public static string UploadGrantToken
        {
            get
            {
                using (RegistryKey tokenKey = EnsureTokenKey(false))
                {
                    // Returns null when the value was never written or has been deleted; the cast
                    // throws if the stored value is not a string.
                    return (string)tokenKey.GetValue(UploadGrantTokenName);
                }
            }

            set
            {
                // Opening for write creates the key with its access list if it does not exist yet,
                // so the first write also sets up the permissions.
                using (RegistryKey tokenKey = EnsureTokenKey(true))
                {
                    tokenKey.SetValue(UploadGrantTokenName, value);
                }
            }
        }

        public static string UploadToken
        {
            get
            {
                using (RegistryKey tokenKey = EnsureTokenKey(false))
                {
                    return (string)tokenKey.GetValue(UploadTokenName);
                }
            }

            set
            {
                using (RegistryKey tokenKey = EnsureTokenKey(true))
                {
                    tokenKey.SetValue(UploadTokenName, value);
                }
            }
        }

        public static string ScoutToken
        {
            get
            {
                using (RegistryKey tokenKey = EnsureScoutTokenKey(false))
                {
                    // The as cast yields null both for a missing value and for one stored with a
                    // non-binary type; either case reads as no token.
                    byte[] encryptedBinaryToken = tokenKey.GetValue(ScoutUploadTokenName) as byte[];
                    if (encryptedBinaryToken == null)
                    {
                        return string.Empty;
                    }
                    // Decryption only succeeds for the same Windows user that encrypted the value,
                    // because the scope is CurrentUser; for anyone else ProtectedData throws.
                    var plainTextBinaryToken = ProtectedData.Unprotect(encryptedBinaryToken, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plainTextBinaryToken);
                }
            }

            set
            {
                using (RegistryKey tokenKey = EnsureScoutTokenKey(true))
                {
                    // Setting an empty value has the same behaviour as deleting the key
                    // but it makes ScoutTokenExists robust to the case of the surprising lack of reg key deletion behaviour
                    // that seems to occur occasionally
                    if (string.IsNullOrEmpty(value))
                    {
                        // The false argument keeps DeleteValue from throwing when no token is
                        // stored, so clearing twice is harmless.
                        tokenKey.DeleteValue(ScoutUploadTokenName, false);
                        return;
                    }

                    // The stored bytes are the DPAPI-protected UTF-8 encoding of the token, the
                    // exact reverse of the getter.
                    var encryptedBinaryToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                    tokenKey.SetValue(ScoutUploadTokenName, encryptedBinaryToken);
                }
            }
        }

        /// <summary>
        /// Checks only presence, without decrypting, so it stays true even when the stored bytes
        /// cannot be decrypted by this user.
        /// </summary>
        public static bool ScoutTokenExists
        {
            get
            {
                using (RegistryKey tokenKey = EnsureScoutTokenKey(false))
                {
                    return tokenKey.GetValue(ScoutUploadTokenName) != null;
                }
            }
        }

        public static int ScoutTokenType
        {
            get
            {
                using (RegistryKey tokenKey = EnsureScoutTokenKey(false))
                {
                    // Defaults to 0 when the value is missing; SetValue with an int stores a
                    // DWORD, which reads back boxed as int, so the cast works for values written
                    // by the setter.
                    return (int)tokenKey.GetValue(ScoutTokenTypeName, 0);
                }
            }
            set
            {
                using (RegistryKey tokenKey = EnsureScoutTokenKey(true))
                {
                    tokenKey.SetValue(ScoutTokenTypeName, value);
                }
            }
        }

        /// <summary>
        /// Opening for write means the key, with its access list, is created if missing; deleting
        /// an absent value does nothing.
        /// </summary>
        public static void DeleteUploadGrantToken()
        {
            using (RegistryKey tokenKey = EnsureTokenKey(true))
            {
                tokenKey.DeleteValue(UploadGrantTokenName, false);
            }                
        }
        
        public static void DeleteUploadToken()
        {
            using (RegistryKey tokenKey = EnsureTokenKey(true))
            {
                tokenKey.DeleteValue(UploadTokenName, false);
            }                
        }

        public static bool UploadGrantTokenExists
        {
            get
            {
                using (RegistryKey tokenKey = EnsureTokenKey(false))
                {
                    return tokenKey.GetValue(UploadGrantTokenName) != null;
                }
            }
        }

        public static bool UploadTokenExists
        {
            get
            {
                using (RegistryKey tokenKey = EnsureTokenKey(false))
                {
                    return tokenKey.GetValue(UploadTokenName) != null;
                }
            }
        }

        /// <summary>
        /// Contacts the service only when a grant exists without an upload token; returns the
        /// stored upload token when one exists, and null when neither is stored.
        /// </summary>
        public static async Task<string> GetUploadTokenPromoteIfNecessaryAsync()
        {
            if (!UploadTokenExists && UploadGrantTokenExists)
            {
                // If this await throws, nothing below runs, so the grant stays stored for a later
                // attempt.
                CisClient cisClient = new CisClient(null, null, false);
                string uploadToken = await cisClient.GetUploadTokenAsync(UploadGrantToken);
                // The grant is removed before the new token is written; on the next call
                // UploadTokenExists is true and the exchange is skipped.
                DeleteUploadGrantToken();
                UploadToken = uploadToken;
            }

            return UploadToken;
        }

        /// <summary>
        /// Opens the machine key with the requested access; when the key is missing it is created
        /// with CreateSubKey, which returns a writeable handle, so a read-only request closes that
        /// handle and reopens the key read-only.
        /// </summary>
        private static RegistryKey EnsureTokenKey(bool writeable)
        {
            RegistryKey openKey = Registry.LocalMachine.OpenSubKey(SoftwareObrotroTelemetryTokensName, writeable);
            if (openKey != null)
            {
                return openKey;
            }

            RegistrySecurity security = CreateRegistrySecurity();
            openKey = Registry.LocalMachine.CreateSubKey(SoftwareObrotroTelemetryTokensName, RegistryKeyPermissionCheck.Default, security);
            if (writeable)
            {
                return openKey;
            }

            if (openKey == null)
            {
                throw new InvalidOperationException();
            }
            openKey.Close();
            return Registry.LocalMachine.OpenSubKey(SoftwareObrotroTelemetryTokensName);
        }

        /// <summary>
        /// Same create-or-open pattern as EnsureTokenKey, but under the current user and without an
        /// explicit access list, so the new key takes the permissions inherited from its parent.
        /// </summary>
        private static RegistryKey EnsureScoutTokenKey(bool writeable)
        {
            RegistryKey openKey = Registry.CurrentUser.OpenSubKey(ScoutTokensName, writeable);
            if (openKey != null)
            {
                return openKey;
            }

            openKey = Registry.CurrentUser.CreateSubKey(ScoutTokensName);
            if (writeable)
            {
                return openKey;
            }

            if (openKey == null)
            {
                throw new InvalidOperationException();
            }

            openKey.Close();
            return Registry.CurrentUser.OpenSubKey(ScoutTokensName);
        }

        /// <summary>
        /// Builds the access list for the machine token key: full control for the telemetry
        /// service's virtual account and for LocalSystem, and only the Delete right for the
        /// built-in Administrators group.
        /// </summary>
        private static RegistrySecurity CreateRegistrySecurity()
        {
            RegistrySecurity security = new RegistrySecurity();
            security.AddAccessRule(new RegistryAccessRule("NT SERVICE\\ObrotroTelemetryService", RegistryRights.FullControl, AccessControlType.Allow));
            SecurityIdentifier localSystemIdentifier = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(new RegistryAccessRule(localSystemIdentifier, RegistryRights.FullControl, AccessControlType.Allow));
            SecurityIdentifier administratorsIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(new RegistryAccessRule(administratorsIdentifier, RegistryRights.Delete, AccessControlType.Allow));
            // Marks the list as protected and drops inherited rules, so only the three rules above
            // apply to the new key.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            return security;
        }
    }
}
