/*
 * Saves the last-used connection settings as an XML file in the user's application data folder,
 * and encrypts or decrypts a password string with DPAPI. Loading and saving are separate from the
 * password helpers. Every method catches its own exceptions: Load returns null, the password
 * helpers return an empty string, and Save does nothing.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SqlPulse.Models;

namespace SqlPulse.Services
{
    public static class ConnectionSettingsStore
    {
        /// <summary>
        /// Uses the per-user roaming application data folder, so each Windows user keeps a separate
        /// saved connection.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SqlPulse",
            "lastConnection.xml");

        /// <summary>
        /// Returns null both when no file exists and when reading or deserializing fails, so
        /// callers see a corrupt file the same way as a first run.
        /// </summary>
        public static ConnectionSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;

                XmlSerializer serializer = new XmlSerializer(typeof(ConnectionSettings));
                using (FileStream stream = File.OpenRead(FilePath))
                {
                    return (ConnectionSettings)serializer.Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Save(ConnectionSettings settings)
        {
            try
            {
                string directory = Path.GetDirectoryName(FilePath);
                // Creates the SqlPulse folder on the first save; CreateDirectory does nothing if
                // the folder already exists.
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                XmlSerializer serializer = new XmlSerializer(typeof(ConnectionSettings));
                // File.Create truncates any earlier file, so only the latest settings are kept.
                using (FileStream stream = File.Create(FilePath))
                {
                    serializer.Serialize(stream, settings);
                }
            }
            catch (Exception)
            {
                // Best-effort: a missing save shouldn't block the user from connecting.
            }
        }

        public static string ProtectPassword(string plainPassword)
        {
            // Null or empty input returns an empty string, just as an encryption failure does.
            if (string.IsNullOrEmpty(plainPassword))
                return string.Empty;

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainPassword);
                // CurrentUser scope ties the ciphertext to this Windows user account; the result
                // is Base64-encoded so it can be stored as XML text.
                byte[] encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string UnprotectPassword(string protectedPassword)
        {
            // Invalid Base64, or data protected under a different user account, lands in the catch
            // below and also returns an empty string.
            if (string.IsNullOrEmpty(protectedPassword))
                return string.Empty;

            try
            {
                byte[] encryptedBytes = Convert.FromBase64String(protectedPassword);
                byte[] plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
