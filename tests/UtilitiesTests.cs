/*
 * Exercises Utilities against a real settings file and registry: each case starts and ends with
 * the Apache registry tree and the settings file removed, builds the Tomcat keys or file lines it
 * needs, then checks what LoadSettings, SaveSettings and the location getters give back. The
 * Tomcat cases expect LoadSettings to fill the service and folder from the registry, to keep
 * values already in the file, and to report failures as text in those same keys.
 */
using System;
using System.IO;
using com.cydalix.adagent.utils;
using Microsoft.Win32;
using Xunit;

// The cases share the settings file and the registry, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.cydalix.adagent.utils.tests
{
    /// <summary>
    /// Run with MONO_REGISTRY_PATH set to a throwaway folder, so that Mono's file-backed
    /// registry, not the machine's, holds the Tomcat keys made here.
    /// </summary>
    public class UtilitiesTests : IDisposable
    {
        private const string APACHE_KEY = @"SOFTWARE\Apache Software Foundation";
        private const string TOMCAT_KEY = APACHE_KEY + @"\Tomcat";

        public UtilitiesTests()
        {
            // xUnit makes a fresh instance for each case, so this runs before every one and clears
            // what an aborted earlier run left behind.
            RemoveApacheKeyAndSettingsFile();
        }

        public void Dispose()
        {
            // Cleaning afterwards as well keeps keys and file lines made here out of any later
            // run.
            RemoveApacheKeyAndSettingsFile();
        }

        private static void RemoveApacheKeyAndSettingsFile()
        {
            // Passing false means a missing Apache key raises no exception, so cleanup works for
            // cases that made no keys.
            Registry.LocalMachine.DeleteSubKeyTree(APACHE_KEY, false);
            File.Delete(Utilities.GetLocationOfSettingsProperties());
        }

        // Service names are lower case, as Mono's registry keeps them
        private static void AddTomcatService(string version, string service, string installPath)
        {
            // CreateSubKey also makes any missing parent keys, giving Tomcat\version\service, the
            // nesting these cases rely on.
            using (var key = Registry.LocalMachine.CreateSubKey(TOMCAT_KEY + @"\" + version + @"\" + service))
            {
                // A null installPath leaves the service key without an InstallPath value, the case
                // checked by the "No installation path found" test.
                if (installPath != null)
                    key.SetValue("InstallPath", installPath);
            }
        }

        private static void WriteSettingsFile(params string[] lines)
        {
            var path = Utilities.GetLocationOfSettingsProperties();
            // Setup deletes only the file, so the folder may be missing; CreateDirectory does
            // nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }

        // Load settings

        [Fact]
        public void LoadSettings_WithNoFile_CreatesAnEmptyFileAndReturnsDefaults()
        {
            var settings = Utilities.LoadSettings();

            // The absent file is expected to be created empty, so every value below comes from
            // defaults, not from disk.
            Assert.Equal("", File.ReadAllText(Utilities.GetLocationOfSettingsProperties()));
            Assert.Equal("true", settings[Utilities.SSL]);
            Assert.Equal("", settings[Utilities.SERVER]);
            Assert.Equal("sentry", settings[Utilities.CONTEXT]);
            Assert.Equal("8080", settings[Utilities.PORT]);
            Assert.Equal("false", settings[Utilities.IGNORE_CERT_ERRORS]);
            Assert.Equal("", settings[Utilities.SECRET]);
        }

        [Fact]
        public void LoadSettings_StoredValuesBeatDefaultsAndKeepTheirEqualsSigns()
        {
            // The secret "a=b==" checks that only the first '=' splits key from value.
            WriteSettingsFile(Utilities.PORT + "=9443", Utilities.SECRET + "=a=b==");

            var settings = Utilities.LoadSettings();

            Assert.Equal("9443", settings[Utilities.PORT]);
            Assert.Equal("a=b==", settings[Utilities.SECRET]);
        }

        [Fact]
        public void LoadSettings_SkipsBlankAndCommentLines()
        {
            WriteSettingsFile("# comment", "", Utilities.PORT + "=9443");

            var settings = Utilities.LoadSettings();

            Assert.Equal("9443", settings[Utilities.PORT]);
            Assert.False(settings.ContainsKey("# comment"));
        }

        // Find Tomcat

        [Fact]
        public void LoadSettings_FindsTomcatServiceAndFolder_PreferringVersion9()
        {
            AddTomcatService("8.0", "tomcat8", @"C:\Tomcat8");
            // Both versions exist, so the expected tomcat9 shows version 9.0 chosen over 8.0.
            AddTomcatService("9.0", "tomcat9", @"C:\Tomcat9");

            var settings = Utilities.LoadSettings();

            Assert.Equal("tomcat9", settings[Utilities.TOMCAT_SERVICE]);
            Assert.Equal(@"C:\Tomcat9", settings[Utilities.TOMCAT_FOLDER]);
        }

        [Fact]
        public void LoadSettings_ServiceWithNoInstallPath_StoresUnknownAndTheReason()
        {
            AddTomcatService("9.0", "tomcat9", null);

            var settings = Utilities.LoadSettings();

            // Failure is reported in the values themselves: the service becomes "Unknown" and the
            // folder holds the reason text.
            Assert.Equal("Unknown", settings[Utilities.TOMCAT_SERVICE]);
            Assert.Equal("No installation path found", settings[Utilities.TOMCAT_FOLDER]);
        }

        [Fact]
        public void LoadSettings_WithNoApacheKey_StoresUnknownAndTheReason()
        {
            // No Tomcat keys exist here because setup removed the whole Apache tree.
            var settings = Utilities.LoadSettings();

            Assert.Equal("Unknown", settings[Utilities.TOMCAT_SERVICE]);
            Assert.Equal("Unable to locate Apache key", settings[Utilities.TOMCAT_FOLDER]);
        }

        [Fact]
        public void LoadSettings_KeepsTomcatSettingsAlreadyInTheFile()
        {
            AddTomcatService("9.0", "tomcat9", @"C:\Tomcat9");
            // Both file values must win over C:\Tomcat9, which the registry would give.
            WriteSettingsFile(Utilities.TOMCAT_SERVICE + "=mytomcat", Utilities.TOMCAT_FOLDER + @"=D:\Tomcat");

            var settings = Utilities.LoadSettings();

            Assert.Equal("mytomcat", settings[Utilities.TOMCAT_SERVICE]);
            Assert.Equal(@"D:\Tomcat", settings[Utilities.TOMCAT_FOLDER]);
        }

        // Save settings

        [Fact]
        public void SaveSettings_WritesWhatLoadSettingsGivesBack()
        {
            var settings = Utilities.LoadSettings();
            settings[Utilities.SERVER] = "swivel.example";
            // A value containing '=' checks that the round trip keeps it whole.
            settings["extra"] = "x=y";

            Utilities.SaveSettings(settings);

            // Assert.Equal compares the two dictionaries entry by entry, so defaults and Tomcat
            // values must survive the save too.
            Assert.Equal(settings, Utilities.LoadSettings());
        }

        [Fact]
        public void SaveSettings_DropsKeysLeftOutOfTheDictionary()
        {
            WriteSettingsFile("extra=x");
            var settings = Utilities.LoadSettings();
            // Removing the key before saving checks that the file is rewritten from the
            // dictionary, so the old "extra=x" line does not come back.
            settings.Remove("extra");

            Utilities.SaveSettings(settings);

            Assert.False(Utilities.LoadSettings().ContainsKey("extra"));
        }

        // Locate server.xml

        [Fact]
        public void GetLocationOfTomcatServerXML_AppendsConfServerXmlToAGivenFolder()
        {
            var path = @"C:\Tomcat";

            // A non-empty path is taken as the Tomcat folder and succeeds though the registry
            // holds no Tomcat keys in this case.
            Assert.True(Utilities.GetLocationOfTomcatServerXML(ref path));
            Assert.Equal(@"C:\Tomcat\conf\server.xml", path);
        }

        [Fact]
        public void GetLocationOfTomcatServerXML_FillsAnEmptyPathFromTheRegistry()
        {
            AddTomcatService("9.0", "tomcat9", @"C:\Tomcat9");
            var path = "";

            Assert.True(Utilities.GetLocationOfTomcatServerXML(ref path));
            Assert.Equal(@"C:\Tomcat9\conf\server.xml", path);
        }

        [Fact]
        public void GetLocationOfTomcatServerXML_WithNoTomcat_ReturnsFalseAndTheReason()
        {
            var path = "";

            Assert.False(Utilities.GetLocationOfTomcatServerXML(ref path));
            // On failure the ref argument is replaced by the same reason text LoadSettings stores
            // for the folder.
            Assert.Equal("Unable to locate Apache key", path);
        }

        // Locate files

        [Fact]
        public void Locations_LieUnderCydaLixUnderCommonApplicationData()
        {
            var cydaLix = Utilities.GetLocationOfCydaLix();

            // The settings file and .swivel folder must both sit inside the CydaLix folder, which
            // sits inside the machine-wide application data folder.
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), cydaLix);
            Assert.StartsWith(cydaLix, Utilities.GetLocationOfSettingsProperties());
            Assert.StartsWith(cydaLix, Utilities.GetLocationOfDotSwivel());
        }
    }
}
