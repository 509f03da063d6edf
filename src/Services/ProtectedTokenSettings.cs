/*
 * Stores string tokens in a settings dictionary as base64 text under the key plus ProtectedSuffix,
 * using the supplied protect and unprotect functions. Read prefers the protected entry and moves a
 * plain string found under the bare key into protected form. Write checks its result by decoding
 * it back and restores the earlier entry on any failure. One static lock serializes every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace AFOQTTBASPrep.Services
{
    internal sealed class ProtectedTokenSettings
    {
        internal const string ProtectedSuffix = ".protected.v1";
        /// <summary>
        /// Static, so separate instances over one dictionary still exclude each other; ReadCore
        /// calls Write while holding it, which works because the lock is re-entrant.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private readonly IDictionary<string, object> _settings;
        private readonly Func<byte[], byte[]> _protect;
        private readonly Func<byte[], byte[]> _unprotect;

        internal ProtectedTokenSettings(
            IDictionary<string, object> settings,
            Func<byte[], byte[]> protect,
            Func<byte[], byte[]> unprotect)
        {
            _settings = settings;
            _protect = protect;
            _unprotect = unprotect;
        }

        internal string Read(string key)
        {
            lock (SyncRoot) return ReadCore(key);
        }

        private string ReadCore(string key)
        {
            var protectedKey = key + ProtectedSuffix;
            if (_settings.TryGetValue(protectedKey, out var protectedValue))
            {
                // A protected entry that fails to decode gives null; the code does not fall back
                // to the plain entry.
                try { return Decode(protectedValue); }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException) { return null; }
            }

            if (!_settings.TryGetValue(key, out var rawValue)) return null;
            if (!(rawValue is string legacyToken)) return null;

            // If moving the token fails, the error is ignored and the plain value is still
            // returned and kept.
            try { Write(key, legacyToken); }
            catch { }
            return legacyToken;
        }

        internal void Write(string key, string token)
        {
            lock (SyncRoot) WriteCore(key, token);
        }

        private void WriteCore(string key, string token)
        {
            var protectedKey = key + ProtectedSuffix;
            var hadProtected = _settings.TryGetValue(protectedKey, out var previousProtected);
            try
            {
                var plain = Encoding.UTF8.GetBytes(token);
                _settings[protectedKey] = Convert.ToBase64String(_protect(plain));
                // Decoding the stored value catches output that the unprotect function cannot
                // reverse.
                if (!_settings.TryGetValue(protectedKey, out var writtenValue) || Decode(writtenValue) != token)
                    throw new CryptographicException("Protected token verification failed.");
            }
            catch
            {
                if (hadProtected) _settings[protectedKey] = previousProtected;
                else _settings.Remove(protectedKey);
                throw;
            }
            // The plain entry is deleted only after the protected one is verified, so a failed
            // write keeps the old token.
            _settings.Remove(key);
        }

        internal void Remove(string key)
        {
            lock (SyncRoot)
            {
                _settings.Remove(key);
                _settings.Remove(key + ProtectedSuffix);
            }
        }

        private string Decode(object value)
        {
            if (!(value is string base64)) throw new FormatException("Invalid protected token format.");
            var encrypted = Convert.FromBase64String(base64);
            var plain = _unprotect(encrypted);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
