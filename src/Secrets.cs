/*
 * Wraps Windows DPAPI for the current user account: Protect turns text into Base64 ciphertext, and
 * Unprotect reverses it. Empty input, bad Base64, or data sealed under another account all give an
 * empty string instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ParkingNvr
{
    public static class Secrets
    {
        private const DataProtectionScope Scope = DataProtectionScope.CurrentUser;

        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                byte[] b = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(ProtectedData.Protect(b, null, Scope));
            }
            catch { return ""; }
        }

        public static string Unprotect(string enc)
        {
            if (string.IsNullOrEmpty(enc)) return "";
            try
            {
                byte[] b = Convert.FromBase64String(enc);
                byte[] p = ProtectedData.Unprotect(b, null, Scope);
                return Encoding.UTF8.GetString(p);
            }
            catch { return ""; }
        }
    }
}
