/*
 * User settings stored as XML in settings.xml under the user's application data. Load returns
 * defaults when the file is missing or empty. It returns null when reading or deserializing fails.
 * Save overwrites the file and logs failures without rethrowing. Password is held in memory as
 * plain text, but only ProtectedPassword, encrypted with Windows DPAPI for the current user, is
 * written to the file.
 */
using DrateVex.Core.Common;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace DrateVex.Core.Models
{
    public class Settings
    {
        public Boolean DebugMode { get; set; } 

        public Boolean IsRemember { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Read from an older file, where it stood in plain XML, but saved only as ProtectedPassword.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// XmlSerializer calls ShouldSerializeX before writing X, so Password is never written; an
        /// element of that name in an older file is still read back.
        /// </summary>
        public bool ShouldSerializePassword() => false;

        /// <summary>
        /// The password encrypted for the current Windows user, so that the XML file does not hold it.
        /// </summary>
        public string ProtectedPassword {
            // Null or empty passes through unchanged; any other value is encrypted anew on each
            // read, so every Save writes a fresh Base64 blob.
            get => string.IsNullOrEmpty(Password) ? Password : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
            // A blob made under another Windows user cannot be unprotected; the exception ends in
            // XmlDeserialize's catch, so Load returns null.
            set => Password = string.IsNullOrEmpty(value) ? value : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }

        public Boolean IsProductionEnvironment { get; set; }

        public Boolean IsTestingEnvironment { get; set; }

        public Boolean LinkToCategoriesYes { get; set; }

        public Boolean LinkToCategoriesNo { get; set; }

        /// <summary>
        /// Every failure, including a null settings object, is logged and swallowed, so callers
        /// cannot tell whether the write happened.
        /// </summary>
        public static void Save(Settings settings) {
            try {
                var path = GetSettingsFilePath();
                var data = XmlSerialize<Settings>(settings);
                File.WriteAllText(path, data);
            }
            catch (Exception ex) {
                // The log text names the declaring class, Settings, not the method.
                Logger.WriteLog(LogLevelL4N.Error, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + " : " + ex.Message, null);
            }
        }

        public static Settings Load() {
            try {
                var data = GetSettingsString();
                // Defaults apply only when the file is missing, unreadable or empty. Unparsable
                // XML instead makes XmlDeserialize return null, which is returned as is.
                var settings = string.IsNullOrEmpty(data) ? new Settings { 
                    IsRemember = true,
                    IsProductionEnvironment = true,
                    IsTestingEnvironment = false,
                    LinkToCategoriesYes = true,
                    LinkToCategoriesNo = false
                } : XmlDeserialize<Settings>(data);
                return settings;
            }
            catch (Exception ex) {
                Logger.WriteLog(LogLevelL4N.Error, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + " : " + ex.Message, null);
                return null;
            }
        }

        #region Private Methods

        private static string XmlSerialize<T>(T obj) where T : class, new() {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            var serializer = new XmlSerializer(typeof(T));
            using (var stringWriter = new StringWriter()) {
                serializer.Serialize(stringWriter, obj);
                return stringWriter.ToString();
            }
        }

        private static T XmlDeserialize<T>(string xml) where T : class, new() {
            if (xml == null) throw new ArgumentNullException(nameof(xml));
            var serializer = new XmlSerializer(typeof(T));
            using (var stringReader = new StringReader(xml)) {
                try {
                    return (T)serializer.Deserialize(stringReader);
                }
                catch {
                    // Every deserialization error becomes null without logging.
                    return null;
                }
            }
        }

        private static string GetSettingsFilePath() {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrateVex");
            // Creating the folder on each call lets Save succeed on a first run.
            if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
            return Path.Combine(folder, "settings.xml");
        }

        private static string GetSettingsString() {
            try {
                var path = GetSettingsFilePath();
                // A missing file yields null, which Load turns into defaults.
                return !File.Exists(path) ? null : File.ReadAllText(path);
            }
            catch (Exception ex) {
                Logger.WriteLog(LogLevelL4N.Error, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType + " : " + ex.Message, null);
                return null;
            }
        }

        #endregion
    }
}
