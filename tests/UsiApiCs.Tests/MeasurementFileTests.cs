/*
 * Exercises opening a TDM measurement file and walking it through Tdm's integer element keys. Each
 * test gets a fresh temporary folder holding run7.tdm, written from the Measurement XML. Dispose
 * closes the Tdm and deletes the folder along with every file the test wrote into it. The XML
 * links one root to two groups and five channels through xpointer id lists, and each channel
 * points via a localcolumn to a typed value sequence. Walking root → channelgroups → channels
 * therefore yields keys whose properties and values the tests read. The tests show keys are valid
 * only between an Open and the following Close or Dispose.
 */
using System;
using System.IO;
using Xunit;

namespace TELRAVIK.USI.Tests
{
    public class MeasurementFileTests : IDisposable
    {
        /// <summary>
        /// Group g1 (Engine) holds Speed (doubles, with wf_ attributes), Gear (longs) and Note
        /// (strings). Group g2 (Cabin) holds Stamp (times) and Level (a single double). Relation
        /// lists follow the order of the ids in each xpointer.
        /// </summary>
        const string Measurement = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<usi:tdm xmlns:usi=""http://www.ni.com/Schemas/USI/1_0"" version=""1.0""><usi:data>
<tdm_root id=""r""><name>Run 7</name><channelgroups>#xpointer(id(""g1"") id(""g2""))</channelgroups>
  <instance_attributes><string_attribute name=""operator""><s>Ada</s></string_attribute>
  <time_attribute name=""duration"">0000-01-01T00:01:30.250</time_attribute></instance_attributes></tdm_root>
<tdm_channelgroup id=""g1""><name>Engine</name><root>#xpointer(id(""r""))</root><channels>#xpointer(id(""c1"") id(""c2"") id(""c3""))</channels></tdm_channelgroup>
<tdm_channelgroup id=""g2""><name>Cabin</name><root>#xpointer(id(""r""))</root><channels>#xpointer(id(""c4"") id(""c5""))</channels></tdm_channelgroup>
<tdm_channel id=""c1""><name>Speed</name><description>shaft</description><group>#xpointer(id(""g1""))</group><local_columns>#xpointer(id(""l1""))</local_columns>
  <instance_attributes><long_attribute name=""wf_samples"">4</long_attribute><double_attribute name=""wf_increment"">0.5</double_attribute>
  <string_attribute name=""wf_xname""><s>Angle</s></string_attribute><time_attribute name=""wf_start_time"">2024-03-05T10:20:30.125</time_attribute></instance_attributes></tdm_channel>
<tdm_channel id=""c2""><name>Gear</name><group>#xpointer(id(""g1""))</group><local_columns>#xpointer(id(""l2""))</local_columns></tdm_channel>
<tdm_channel id=""c3""><name>Note</name><group>#xpointer(id(""g1""))</group><local_columns>#xpointer(id(""l3""))</local_columns></tdm_channel>
<tdm_channel id=""c4""><name>Stamp</name><group>#xpointer(id(""g2""))</group><local_columns>#xpointer(id(""l4""))</local_columns></tdm_channel>
<tdm_channel id=""c5""><name>Level</name><group>#xpointer(id(""g2""))</group><local_columns>#xpointer(id(""l5""))</local_columns></tdm_channel>
<localcolumn id=""l1""><values>#xpointer(id(""s1""))</values></localcolumn>
<localcolumn id=""l2""><values>#xpointer(id(""s2""))</values></localcolumn>
<localcolumn id=""l3""><values>#xpointer(id(""s3""))</values></localcolumn>
<localcolumn id=""l4""><values>#xpointer(id(""s4""))</values></localcolumn>
<localcolumn id=""l5""><values>#xpointer(id(""s5""))</values></localcolumn>
<double_sequence id=""s1""><values>1.5 2 2.5 3</values></double_sequence>
<long_sequence id=""s2""><values>1 2 3</values></long_sequence>
<string_sequence id=""s3""><values><s>idle</s><s>full load</s></values></string_sequence>
<time_sequence id=""s4""><values><s>2024-03-05T10:20:30</s><s>2024-03-05T10:20:31.500</s></values></time_sequence>
<double_sequence id=""s5""><values>7.25</values></double_sequence>
</usi:data></usi:tdm>";

        /// <summary>
        /// Created for each test instance; the prefix gets a random suffix, so instances never
        /// share a folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("usi-").FullName;
        readonly string file;
        readonly Tdm tdm = new Tdm(1);

        public MeasurementFileTests()
        {
            file = Write("run7.tdm", Measurement);
        }

        public void Dispose()
        {
            tdm.Dispose();
            // The recursive delete also removes every extra file a test added with Write.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Returns the full path so it can be passed straight to Open.
        /// </summary>
        string Write(string name, string content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Indexes are zero-based positions in the relation lists, so Channel(root, 1, 0) goes root
        /// → Cabin → Stamp (c4). An index past a list's end throws from the array access.
        /// </summary>
        int Channel(int root, int group, int channel)
        {
            return tdm.ElementGetRelations(tdm.ElementGetRelations(root, "channelgroups")[group], "channels")[channel];
        }

        [Fact]
        public void OpenFindsThePluginByTheExtensionInAnyCase()
        {
            // The upper-case .TDM still maps to the TDM plugin's extension.
            int root = tdm.Open(Write("RUN7.TDM", Measurement), tUsiOpenMode.eUSI_OPENMODE_READONLY);
            Assert.Equal("Run 7", tdm.ElementGetPropertyValue(root, "name"));
            // A second Open while RUN7.TDM is still open throws; Close must come first, as the
            // last test shows.
            Assert.Throws<ApplicationException>(() => tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY));
        }

        [Fact]
        public void OpenRefusesAFileThatNoPluginReads()
        {
            // The atfx extension belongs to ODS_Server, which does not open this file. A .tdm
            // whose content is not the XML format is refused too. Both cases surface as
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => tdm.Open(Write("run7.atfx", Measurement), tUsiOpenMode.eUSI_OPENMODE_READONLY));
            Assert.Throws<ApplicationException>(() => tdm.Open(Write("broken.tdm", "1.5 2 2.5"), tUsiOpenMode.eUSI_OPENMODE_READONLY));
        }

        [Fact]
        public void OpenWithAStoreType()
        {
            // Naming a store type bypasses the extension lookup, and naming one whose plugin
            // cannot read the file throws.
            Assert.Throws<ApplicationException>(() => tdm.Open(file, "ODS_Server", tUsiOpenMode.eUSI_OPENMODE_READONLY));
            int root = tdm.Open(file, "TDM", tUsiOpenMode.eUSI_OPENMODE_READONLY);
            Assert.Equal("Run 7", tdm.ElementGetPropertyValue(root, "name"));
        }

        [Fact]
        public void OpenWithParametersEscapesTheFileName()
        {
            // The file name goes into an XML parameter alongside the extra cache element, where a
            // raw & would not be well-formed XML; opening still succeeds.
            int root = tdm.Open(Write("a&b.tdm", Measurement), "TDM", tUsiOpenMode.eUSI_OPENMODE_READONLY, "<cache>no</cache>");
            Assert.Equal("Run 7", tdm.ElementGetPropertyValue(root, "name"));
        }

        [Fact]
        public void OpenParameterTakesTheFileFromTheParameter()
        {
            // Here the caller builds the parameter, so the path goes in unescaped. That only works
            // while the temp path holds no XML special characters.
            int root = tdm.OpenParameter("TDM", "<filename>" + file + "</filename>");
            Assert.Equal("Run 7", tdm.ElementGetPropertyValue(root, "name"));
        }

        [Fact]
        public void ElementGetRelationsFollowsRootToGroupsToChannelsInFileOrder()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            int[] groups = tdm.ElementGetRelations(root, "channelgroups");
            Assert.Equal(new object[] { "Engine", "Cabin" }, Array.ConvertAll(groups, g => tdm.ElementGetPropertyValue(g, "name")));
            int[] channels = tdm.ElementGetRelations(groups[0], "channels");
            Assert.Equal(new object[] { "Speed", "Gear", "Note" }, Array.ConvertAll(channels, c => tdm.ElementGetPropertyValue(c, "name")));
            // A channel's group relation leads back to its own group, here Gear → Engine.
            Assert.Equal("Engine", tdm.ElementGetPropertyValue(tdm.ElementGetRelations(channels[1], "group")[0], "name"));
            // A root has no channels relation, and asking for one throws instead of returning an
            // empty list.
            Assert.Throws<ApplicationException>(() => tdm.ElementGetRelations(root, "channels"));
        }

        [Fact]
        public void ElementGetPropertyNamesListsAttributesThenInstanceAttributes()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            // Fixed fields come first (name, then description if present), followed by instance
            // attributes in file order. The root has no description element, so its list runs
            // name, operator, duration.
            Assert.Equal(new[] { "name", "description", "wf_samples", "wf_increment", "wf_xname", "wf_start_time" }, tdm.ElementGetPropertyNames(Channel(root, 0, 0)));
            Assert.Equal(new[] { "name", "operator", "duration" }, tdm.ElementGetPropertyNames(root));
        }

        [Fact]
        public void ElementGetPropertyValueGivesEachType()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            int speed = Channel(root, 0, 0);
            Assert.Equal("Ada", tdm.ElementGetPropertyValue(root, "operator"));
            // A long_attribute comes back as a boxed int, so it matches the int 4, and a
            // double_attribute gives a double.
            Assert.Equal(4, tdm.ElementGetPropertyValue(speed, "wf_samples"));
            Assert.Equal(0.5, tdm.ElementGetPropertyValue(speed, "wf_increment"));
            Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 30, 125), tdm.ElementGetPropertyValue(speed, "wf_start_time"));
            // A time attribute in year zero is read as a span: 00:01:30.250 becomes 1 minute
            // 30.250 seconds, 90.25 s in all.
            Assert.Equal(new TimeSpan(0, 0, 1, 30, 250), tdm.ElementGetPropertyValue(root, "duration"));
            Assert.True(tdm.ElementDoesPropertyExist(speed, "description"));

            // A missing property returns a bare object instance, not null, so
            // ElementDoesPropertyExist is the way to detect absence.
            Assert.Equal(typeof(object), tdm.ElementGetPropertyValue(speed, "unit_string").GetType());
            Assert.False(tdm.ElementDoesPropertyExist(speed, "unit_string"));
        }

        [Fact]
        public void ChannelGetTypeAndSize()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            tUsiType type;
            ulong size;
            // Note is the third Engine channel, and its string sequence has two entries, so the
            // size is 2.
            tdm.ChannelGetTypeAndSize(Channel(root, 0, 2), out type, out size);
            Assert.Equal(tUsiType.eStringUsi, type);
            Assert.Equal(2UL, size);
        }

        [Fact]
        public void ChannelGetValuesGivesArraysOfEachTypeAndAScalar()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            // The first number is a zero-based start and the second a count. Speed holds 1.5 2 2.5
            // 3, so start 1 count 2 gives 2.0 and 2.5.
            Assert.Equal(new[] { 2.0, 2.5 }, tdm.ChannelGetValues(Channel(root, 0, 0), 1, 2));
            // Asking for 10 values from Gear's three returns just the three.
            Assert.Equal(new[] { 1, 2, 3 }, tdm.ChannelGetValues(Channel(root, 0, 1), 0, 10));
            Assert.Equal(new[] { "idle", "full load" }, tdm.ChannelGetValues(Channel(root, 0, 2), 0, 2));
            Assert.Equal(new object[] { new DateTime(2024, 3, 5, 10, 20, 30), new DateTime(2024, 3, 5, 10, 20, 31, 500) }, tdm.ChannelGetValues(Channel(root, 1, 0), 0, 2));
            // A one-value request on Level comes back as a plain double rather than an array.
            Assert.Equal(7.25, tdm.ChannelGetValues(Channel(root, 1, 1), 0, 1));
            // Starting at index 4 of a three-value channel throws, even with count 1.
            Assert.Throws<ApplicationException>(() => tdm.ChannelGetValues(Channel(root, 0, 1), 4, 1));
        }

        [Fact]
        public void ChannelGetWaveFormPropertiesReadsTheWfAttributes()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            int samples;
            double increment, offset;
            string xname, xunit, timePref;
            object start;
            // Returns true when the channel carries wf_ attributes. Fields without an attribute
            // get defaults: NaN for the offset and relative for the time preference.
            Assert.True(tdm.ChannelGetWaveFormProperties(Channel(root, 0, 0), out samples, out increment, out offset, out xname, out xunit, out timePref, out start));
            Assert.Equal(4, samples);
            Assert.Equal(0.5, increment);
            Assert.True(double.IsNaN(offset));
            Assert.Equal("Angle", xname);
            Assert.Equal("relative", timePref);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 30, 125), start);
            // Gear has no wf_ attributes, so the call returns false.
            Assert.False(tdm.ChannelGetWaveFormProperties(Channel(root, 0, 1), out samples, out increment, out offset, out xname, out xunit, out timePref, out start));
        }

        [Fact]
        public void CloseReleasesTheKeysAndOpenWorksAgain()
        {
            int root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            // Close drops the open file and its keys, but the plugin list stays usable.
            tdm.Close();
            Assert.Throws<ApplicationException>(() => tdm.ElementGetPropertyValue(root, "name"));
            Assert.NotEmpty(tdm.GetDataPlugins(false, false, false, ""));
            root = tdm.Open(file, tUsiOpenMode.eUSI_OPENMODE_READONLY);
            Assert.Equal("Run 7", tdm.ElementGetPropertyValue(root, "name"));
            // Dispose also voids the keys. The class Dispose then disposes tdm a second time,
            // which must not throw.
            tdm.Dispose();
            Assert.Throws<ApplicationException>(() => tdm.ElementGetPropertyValue(root, "name"));
        }
    }
}
