/*
 * Reads and writes a flat key=value settings file under the machine-wide application data folder,
 * and fills in defaults for any keys that are missing. LoadSettings first makes sure the file and
 * its folder exist, then parses each line into a dictionary, and then calls CheckSettings to add
 * the defaults. SaveSettings writes a dictionary back in the same format. When the Tomcat service
 * or folder entry is missing, the registry is searched under HKLM\SOFTWARE\Apache Software
 * Foundation\Tomcat, first in the 64-bit view and then in the 32-bit view. The same search
 * supplies the path to Tomcat's conf\server.xml when no folder is given.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace com.cydalix.adagent.utils
{
    public class Utilities
    {
        /// <summary>
        /// These relative path fragments begin with a backslash so they can be appended straight
        /// onto a folder path.
        /// </summary>
        public const string WEBAPPS_PATH = "\\webapps";
        public const string WEB_XML_PATH = "\\adagent\\WEB-INF\\web.xml";
        public const string AD_AGENT = "adagent";
        public const string AD_AGENT_WAR = "adagent.war";

        /// <summary>
        /// These are keys in the settings file, and CheckSettings gives each of these six a default
        /// when it is absent.
        /// </summary>
        public const string SSL = "pinsafessl";
        public const string SERVER = "pinsafeserver";
        public const string CONTEXT = "pinsafecontext";
        public const string PORT = "pinsafeport";
        public const string IGNORE_CERT_ERRORS = "pinsafeselfsigned";
        public const string SECRET = "pinsafesecret";

        /// <summary>
        /// The image keys get no default from CheckSettings, so they exist only if the file holds
        /// them.
        /// </summary>
        public const string IMAGE_SSL = "imagessl";
        public const string IMAGE_SERVER = "imageserver";
        public const string IMAGE_CONTEXT = "imagecontext";
        public const string IMAGE_PORT = "imageport";

        /// <summary>
        /// When either of these is missing from the file, CheckSettings fills it from the registry
        /// lookup.
        /// </summary>
        public const string TOMCAT_FOLDER = "tomcatfolder";
        public const string TOMCAT_SERVICE = "tomcatservice";
        
        /// <summary>
        /// Starts from a fresh dictionary, so no entry can clash with one already present. The
        /// result always holds the defaulted keys, even when the file was just created empty.
        /// </summary>
        public static Dictionary<string, string> LoadSettings()
        {
            var settings = new Dictionary<string, string>();
            LoadSettings(settings);
            return settings;
        }
        
        /// <summary>
        /// Replaces the whole file with one key=value line per entry. The folder must already
        /// exist, since this path does not create it. Because LoadSettings splits at the first '=',
        /// a key containing '=' would not read back the same, though values may contain '='.
        /// </summary>
        public static void SaveSettings(Dictionary<string, string> settings)
        {
            var lines = new List<string>();
            foreach (var kvp in settings)
            {
                lines.Add(kvp.Key + "=" + kvp.Value);
            }

            File.WriteAllLines(GetLocationOfSettingsProperties(), lines);
        }

        /// <summary>
        /// Entries are added to the caller's dictionary, so it must not already hold any key that
        /// appears in the file.
        /// </summary>
        public static void LoadSettings(Dictionary<string, string> settings)
        {
            var path = GetLocationOfSettingsProperties();
            CheckSettingsFileExists(path);

            var lines = File.ReadAllLines(path);
            
            foreach (var l in lines)
            {
                var split = l.Split(new[] { '=' }, 2);
                // Each line is split at the first '=' only, so values may themselves contain '='.
                // A line with no '=' (a blank line or a comment, say) is skipped, and a key
                // repeated in the file makes Add throw.
                if (split.Length < 2)
                    continue;
                settings.Add(split[0], split[1]);   
            }

            // Defaults are applied after parsing, so values read from the file always win.
            CheckSettings(settings);
        }

        private static void CheckSettingsFileExists(string path)
        {
            // Creating the folder first lets File.Create succeed on a first run; CreateDirectory
            // does nothing if the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                // Close releases the handle at once so that the ReadAllLines call which follows
                // can open the file.
                File.Create(path).Close();
            }
        }

        /// <summary>
        /// Adds only keys that are missing and never overwrites a value read from the file.
        /// </summary>
        private static void CheckSettings(Dictionary<string, string> settings)
        {
            if (!settings.ContainsKey(SSL))
                settings.Add(SSL, "true");
            
            if (!settings.ContainsKey(SERVER))
                settings.Add(SERVER, "");
            
            if (!settings.ContainsKey(CONTEXT))
                settings.Add(CONTEXT, "sentry");
            
            if (!settings.ContainsKey(PORT))
                settings.Add(PORT, "8080");
            
            if (!settings.ContainsKey(IGNORE_CERT_ERRORS))
                settings.Add(IGNORE_CERT_ERRORS, "false");
            
            if (!settings.ContainsKey(SECRET))
                settings.Add(SECRET, "");

            // If the tomcat service and/or directory are missing, attempt to find them
            if (!settings.ContainsKey(TOMCAT_SERVICE) || !settings.ContainsKey(TOMCAT_FOLDER))
            {
                // If we found the directory or service, save that information in the settings
                if (GetTomcatServiceAndDirectory(out var service, out var directory))
                {
                    // Only the missing half of the pair is filled, so a service or folder already
                    // set in the file is kept.
                    if (!settings.ContainsKey(TOMCAT_SERVICE))
                        settings.Add(TOMCAT_SERVICE, service);
                    if (!settings.ContainsKey(TOMCAT_FOLDER))
                        settings.Add(TOMCAT_FOLDER, directory);
                }
                // Or if we couldn't find it, still save the items with what we did find
                else
                {
                    if (!settings.ContainsKey(TOMCAT_SERVICE))
                        settings.Add(TOMCAT_SERVICE, "Unknown");
                    // On this path, directory holds the diagnostic text set by
                    // GetTomcatServiceAndDirectory, such as "Unable to locate Tomcat key", so that
                    // message is what gets stored as the folder value.
                    if (!settings.ContainsKey(TOMCAT_FOLDER))
                        settings.Add(TOMCAT_FOLDER, directory);
                }
                
            }
        }

        /// <summary>
        /// The file sits inside the .swivel\adagent folder below GetLocationOfCydaLix, but the path
        /// is built on its own rather than from that method.
        /// </summary>
        public static string GetLocationOfSettingsProperties()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Swivel Secure\.swivel\adagent\settings.properties";
        }

        public static string GetLocationOfDotSwivel()
        {
            // The result ends with a backslash, so callers can append file names without adding a
            // separator.
            return GetLocationOfCydaLix() + @"\.swivel\";
        }
        
        public static string GetLocationOfCydaLix()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Swivel Secure\";
        }

        /// <summary>
        /// Returns true for the first service subkey that has an InstallPath value, setting service
        /// to that subkey's name and path to the value as text. On false, path carries a reason
        /// instead: either the registry error or a message saying no service had an installation
        /// path.
        /// </summary>
        private static bool GetTomcatServiceAndDirectory(out string service, out string path)
        {
            path = "";
            service = "";
            // Disposing here closes the version key handed back by GetTomcatVersionRegistryKey,
            // which passes ownership to this caller.
            using(var versionKey = GetTomcatVersionRegistryKey(out var error))
            {
                    if (versionKey != null)
                    {
                        foreach (var registryService in versionKey.GetSubKeyNames())
                        {
                            using (var serviceKey = versionKey.OpenSubKey(registryService))
                            {
                                if (serviceKey?.GetValue("InstallPath") is object value)
                                {
                                    path = value.ToString();
                                    service = registryService;
                                    return true;
                                }   
                            }
                        }
                        
                        path = versionKey.SubKeyCount == 0 ? "Unable to locate Tomcat service" : "No installation path found";
                    }
                    else
                    {
                        path = error;
                    }
            }
            return false;
        }
        
        /// <summary>
        /// The error reported comes from whichever view was tried last, so after a 64-bit miss the
        /// 32-bit attempt overwrites it.
        /// </summary>
        private static RegistryKey GetTomcatVersionRegistryKey(out string error)
        {
            // Try to find installation inside of 64-bit Registry
            var tomcatVersionRegistryKey = GetTomcatVersionRegistryKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), out error);
            
            // If unable to find, try 32-bit instead
            return tomcatVersionRegistryKey ?? GetTomcatVersionRegistryKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), out error);
        }

        /// <summary>
        /// Walks SOFTWARE\Apache Software Foundation\Tomcat and returns an open version key that
        /// the caller must dispose; the intermediate keys are closed by the using blocks.
        /// </summary>
        private static RegistryKey GetTomcatVersionRegistryKey(RegistryKey baseKey, out string error)
        {
            if (baseKey == null)
            {
                error = "Base Key is null";
                return null;
            }
            using (var swKey = baseKey.OpenSubKey("SOFTWARE"))
            {
                using (var asfKey = swKey.OpenSubKey("Apache Software Foundation"))
                {
                    if (asfKey == null)
                    {
                        error = "Unable to locate Apache key";
                        return null;
                    }
                    using (var tKey = asfKey.OpenSubKey("Tomcat"))
                    {
                        if (tKey == null)
                        {
                            error = "Unable to locate Tomcat key";
                            return null;
                        }
                                                
                        // The ?? chain stops at the first key found, so 9.0 is chosen over 8.0 and
                        // 7.0 even when the older ones are also present.
                        var vKey = tKey.OpenSubKey("9.0") ?? tKey.OpenSubKey("8.0") ?? tKey.OpenSubKey("7.0");

                                if (vKey == null)
                                {
                                    error = "Unable to locate version key";
                                    return null;
                                }

                                // A version key with no service subkeys counts as not found, which
                                // makes the 32-bit view get tried next.
                                if (vKey.SubKeyCount == 0)
                                {
                                    error = "No service key found";
                                    vKey.Close();
                                    return null;
                                }

                                error = "Found it!";
                                return vKey;
                    }
                }
            }
        }

        /// <summary>
        /// A non-empty path is taken as the Tomcat folder, while a null or empty one is replaced by
        /// the registry InstallPath. On success, path becomes the folder plus \conf\server.xml, so
        /// C:\Tomcat becomes C:\Tomcat\conf\server.xml. On false, path is left holding the lookup's
        /// reason text.
        /// </summary>
        public static bool GetLocationOfTomcatServerXML(ref string path)
        {

            if (string.IsNullOrEmpty(path))
            {
                // We can't find the right key, so return false
                if (!GetTomcatServiceAndDirectory(out _, out path))
                {
                    return false;
                }
            }
            
            path = path + @"\conf\server.xml";

            return true;

        }

        
    }

}
