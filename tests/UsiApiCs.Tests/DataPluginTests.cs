/*
 * Checks the data plugin and data store calls of Tdm against the usiconfig.xml beside the test
 * binaries, which lists three plugins (TDM, CSV_Script, ODS_Server) and one store. xUnit builds a
 * new class instance for each test. Each instance reads the config text in its field initializer,
 * and Dispose writes that text back, undoing any register, delete or extension change the test
 * made. Several tests open a second Tdm to show that a change was saved to the config file and not
 * only held in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// the tests share the stand-in's usiconfig.xml
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELRAVIK.USI.Tests
{
    public class DataPluginTests : IDisposable
    {
        static readonly string config = Path.Combine(AppContext.BaseDirectory, "usiconfig.xml");
        /// <summary>
        /// Read when the instance is built, before its test runs, so it holds the config as it
        /// stood before this test touched it.
        /// </summary>
        readonly string savedConfig = File.ReadAllText(config);
        readonly Tdm tdm = new Tdm(1);

        /// <summary>
        /// The Tdm is disposed before the saved text is written back, and the next test's instance
        /// then reads that restored text.
        /// </summary>
        public void Dispose()
        {
            tdm.Dispose();
            File.WriteAllText(config, savedConfig);
        }

        static string[] Names(DataPlugin[] plugins)
        {
            return plugins.Select(p => p.name).ToArray();
        }

        [Fact]
        public void GetDataPluginsListsNoSystemPluginAndFillsEachField()
        {
            // With all three flags false and an empty extension nothing is filtered out, and
            // plugins come back in config order.
            DataPlugin[] plugins = tdm.GetDataPlugins(false, false, false, "");
            Assert.Equal(new[] { "TDM", "CSV_Script", "ODS_Server" }, Names(plugins));

            DataPlugin vbs = plugins[1];
            Assert.Equal("Comma separated values, read by a script", vbs.description);
            Assert.Equal("1.3", vbs.version);
            Assert.Equal("TDM_1_0", vbs.model);
            Assert.Equal(DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_VBS, vbs.language);
            Assert.True(vbs.readsupport);
            Assert.False(vbs.writesupport);
            Assert.False(vbs.querysupport);
            Assert.Equal(new[] { "csv" }, vbs.predefinedextensions);
            Assert.Equal(new[] { "txt" }, vbs.userdefinedextensions);
            // The export time is read from the config as a plain integer.
            Assert.Equal(1600000000, vbs.lastexporttime);
            Assert.True(vbs.isDocumentPlugin);

            Assert.Equal(DataPlugin.eUsiDataPluginLanguage.eUSI_PLUGINLANGUAGE_CPP, plugins[0].language);
            Assert.True(plugins[0].writesupport);
            Assert.False(plugins[0].isDocumentPlugin);
            Assert.True(plugins[2].querysupport);
            Assert.Equal("ODS_5_0", plugins[2].model);
        }

        [Fact]
        public void GetDataPluginsNarrowsByEachFilter()
        {
            // Each flag set alone keeps a different subset. A non-empty extension keeps only
            // plugins that list it, here CSV_Script through its user-defined txt. Combining an
            // extension with a flag can leave nothing, as atfx with the second flag does.
            Assert.Equal(new[] { "TDM", "CSV_Script" }, Names(tdm.GetDataPlugins(true, false, false, "")));
            Assert.Equal(new[] { "TDM" }, Names(tdm.GetDataPlugins(false, true, false, "")));
            Assert.Equal(new[] { "TDM", "CSV_Script" }, Names(tdm.GetDataPlugins(false, false, true, "")));
            Assert.Equal(new[] { "CSV_Script" }, Names(tdm.GetDataPlugins(false, false, false, "txt")));
            Assert.Empty(tdm.GetDataPlugins(false, true, false, "atfx"));
        }

        [Fact]
        public void GetDataPluginSingleFindsThePluginByName()
        {
            DataPlugin plugin = tdm.GetDataPluginSingle("ODS_Server");
            Assert.Equal("ASAM ODS servers", plugin.description);
            Assert.Equal(new[] { "atfx" }, plugin.predefinedextensions);
        }

        [Fact]
        public void ChangeExtensionsReplacesTheUserDefinedOnes()
        {
            // The new list replaces the user-defined extensions outright, and the predefined csv
            // stays.
            DataPlugin plugin = tdm.changeExtensionsDataPlugin("CSV_Script", new[] { "dat", "log" });
            Assert.Equal(new[] { "dat", "log" }, plugin.userdefinedextensions);
            Assert.Equal(new[] { "csv" }, plugin.predefinedextensions);

            // A fresh Tdm reads the config again, so seeing dat and log here proves the change was
            // written to the file.
            using (Tdm other = new Tdm(2))
                Assert.Equal(new[] { "dat", "log" }, other.GetDataPluginSingle("CSV_Script").userdefinedextensions);
            // Single also fails the test if the change wrote no filefilter for log or wrote more
            // than one.
            var filter = XDocument.Load(config).Descendants("filefilter").Single(f => (string)f.Element("extension") == "log");
            Assert.Equal("CSV_Script files (*.csv,*.txt)", (string)filter.Element("description"));
        }

        [Fact]
        public void ChangeExtensionsRefusesAPredefinedExtension()
        {
            // csv is already predefined for this plugin, so the whole call is refused and txt is
            // kept rather than half replaced.
            Assert.Throws<ApplicationException>(() => tdm.changeExtensionsDataPlugin("CSV_Script", new[] { "dat", "csv" }));
            Assert.Equal(new[] { "txt" }, tdm.GetDataPluginSingle("CSV_Script").userdefinedextensions);
        }

        [Fact]
        public void DeleteDataPluginTakesItsDataStoresWithIt()
        {
            // The only registered store, Measurements, has storetype TDM, so deleting the plugin
            // leaves no store at all.
            tdm.DeleteDataPlugin("TDM");
            Assert.Equal(new[] { "CSV_Script", "ODS_Server" }, Names(tdm.GetDataPlugins(false, false, false, "")));
            Assert.Empty(tdm.GetDataStores(""));
        }

        [Fact]
        public void ExportDataPluginsWritesTheNamedPlugins()
        {
            // A GUID in the name keeps runs from colliding in the temp folder, and the finally
            // block removes the file.
            string target = Path.Combine(Path.GetTempPath(), "usi-export-" + Guid.NewGuid() + ".xml");
            tdm.ExportDataPlugins(target, new[] { "CSV_Script", "TDM" }, 1, 1);
            try
            {
                var storetypes = XDocument.Load(target).Root.Elements().Elements("storetype").ToArray();
                Assert.Equal(new[] { "CSV_Script", "TDM" }, storetypes.Select(s => (string)s.Element("name")));
                Assert.Equal("VBCrypt", (string)storetypes[0].Element("type"));
                Assert.Contains("csv", XDocument.Load(target).Descendants("extension").Select(e => e.Value));
                // easypluginparam holds an XML document as text, so it is parsed a second time.
                // The element is matched by local name, so any namespace on it is ignored.
                var param = XDocument.Parse((string)storetypes[0].Element("easypluginparam"));
                long exported = long.Parse(param.Root.Elements().Single(e => e.Name.LocalName == "lastexporttime").Value);
                // The export stamps the current Unix time in seconds, so the value must fall
                // within the last minute.
                Assert.InRange(exported, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                // target is a file, so a path beneath it cannot be written and the export throws.
                Assert.Throws<ApplicationException>(() => tdm.ExportDataPlugins(Path.Combine(target, "x.xml"), new[] { "TDM" }, 0, 0));
            }
            finally
            {
                File.Delete(target);
            }
        }

        [Fact]
        public void GetDataStoresListsAllOrThoseOfOnePlugin()
        {
            // An empty plugin name lists the stores of every plugin, and Single also asserts there
            // is exactly one.
            DataStore store = tdm.GetDataStores("").Single();
            Assert.Equal("Measurements", store.name);
            // The parameter comes back as the raw XML text from the config.
            Assert.Equal("<filename readonly=\"yes\">/data/measurements.tdm</filename>", store.parameter);
            Assert.Equal("TDM", store.storetype);
            Assert.Single(tdm.GetDataStores("TDM"));
            Assert.Empty(tdm.GetDataStores("CSV_Script"));
            Assert.Equal("TDM", tdm.GetDataStoreSingle("Measurements").storetype);
        }

        [Fact]
        public void RegisterDataStoreListsItAndRefusesItsNameTwice()
        {
            // The parameter is kept verbatim. A second Tdm lists the new store after Measurements,
            // so it was appended to the config.
            DataStore store = tdm.registerDataStore("Bench", "<filename>bench.tdm</filename>", "TDM");
            Assert.Equal("<filename>bench.tdm</filename>", store.parameter);
            using (Tdm other = new Tdm(2))
                Assert.Equal(new[] { "Measurements", "Bench" }, other.GetDataStores("TDM").Select(s => s.name));
            // A taken name is refused whatever the parameter, here an empty one.
            Assert.Throws<ArgumentException>(() => tdm.registerDataStore("Bench", "", "TDM"));
        }

        [Fact]
        public void UnregisterDataStoreRemovesItAndRefusesAnUnknownName()
        {
            tdm.unregisterDataStore("Measurements");
            Assert.Empty(tdm.GetDataStores(""));
            // Once removed the name is unknown, so a second removal throws ArgumentException
            // rather than doing nothing.
            Assert.Throws<ArgumentException>(() => tdm.unregisterDataStore("Measurements"));
        }
    }
}
