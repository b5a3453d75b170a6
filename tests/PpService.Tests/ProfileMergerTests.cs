using System;
using System.Collections.Generic;
using System.Xml;
using PortablePersonality.Protocol;
using Xunit;

namespace PortablePersonality.Service.Tests
{
    /// <summary>
    /// How ProfileMerger combines the values of equal info nodes by their merge mode, and how its
    /// subtraction yields what an addition turns back into the newer profile.
    /// </summary>
    public class ProfileMergerTests
    {
        private static readonly Guid s_first = new Guid("5c0de000-1111-4a2b-8c3d-000000000001");
        private static readonly Guid s_second = new Guid("5c0de000-1111-4a2b-8c3d-000000000002");

        /// <summary>
        /// Values of one source are combined by the mode; equal values of two sources share one
        /// value node.
        /// </summary>
        [Theory]
        [InlineData(PpMergeMode.OVERWRITE, "7", "3", true, "7[1]")]
        [InlineData(PpMergeMode.MERGE_INTEGER, "2", "3", true, "5[1]")]
        [InlineData(PpMergeMode.MERGE_INTEGER, "2.5", "3", true, "5.5[1]")]
        [InlineData(PpMergeMode.MERGE_MULTIPLY, "2", "3", true, "6[1]")]
        [InlineData(PpMergeMode.MERGE_ENABLED, "true", "false", true, "False[1]")]
        [InlineData(PpMergeMode.MERGE_DISABLED, "true", "false", true, "True[1]")]
        [InlineData(PpMergeMode.MERGE_OVERRIDE, "true", "true", true, "False[1]")]
        [InlineData(PpMergeMode.MERGE_ADD, "on", "on", false, "on[2;1]")]
        [InlineData(PpMergeMode.MERGE_TEST, "on", "on", false, "on[1;2]")]
        public void AddProfilesCombinesValuesByMergeMode(PpMergeMode mode, string left, string right, bool sameSource, string expected)
        {
            XmlDocument leftDoc = Profile(sameSource ? s_first : s_second, Info("opt", mode, left));
            XmlDocument result = Profile(s_first, Info("opt", mode, right));
            List<string> errors = new List<string>();

            Assert.True(ProfileMerger.AddProfiles(leftDoc, ref result, ref errors));

            Assert.Equal(expected, Values(result, "opt"));
            Assert.Equal(sameSource ? 1 : 2, result.SelectNodes("/root/sources/src").Count);
        }

        /// <summary>
        /// Differing values of a test info are a conflict and both stay; differing values of a key
        /// info stop that info's merge, leave the result as it was and are reported. Duplicate
        /// removal keeps one of two equal infos.
        /// </summary>
        [Fact]
        public void KeyAndTestConflictsAreNotCombined()
        {
            XmlDocument left = Profile(s_first, Info("test", PpMergeMode.MERGE_TEST, "new") + Info("key", PpMergeMode.MERGE_KEY, "new"));
            XmlDocument result = Profile(s_first, Info("test", PpMergeMode.MERGE_TEST, "old") + Info("key", PpMergeMode.MERGE_KEY, "old"));
            List<string> errors = new List<string>();

            Assert.True(ProfileMerger.AddProfiles(left, ref result, ref errors));

            Assert.Equal("old[1] new[1]", Values(result, "test"));
            Assert.Equal("old[1]", Values(result, "key"));
            Assert.Single(errors);

            XmlNode list = Profile(s_first, Info("opt", PpMergeMode.OVERWRITE, "on") + Info("opt", PpMergeMode.OVERWRITE, "on")).DocumentElement.LastChild;
            Dictionary<Guid, string> keys = new Dictionary<Guid, string> { { s_first, "1" } };
            Assert.True(ProfileMerger.RemoveDuplicateNodes(ref list, new Dictionary<string, Guid> { { "1", s_first } }, ref keys, ref errors));
            Assert.Equal("on[1]", Values(list.OwnerDocument, "opt"));
        }

        /// <summary>
        /// Subtracting the older profile from the newer one gives the change of each value, and
        /// adding that change to the older profile gives the newer values.
        /// </summary>
        [Fact]
        public void SubtractProfilesGivesTheChangeThatAddProfilesApplies()
        {
            string older = Info("count", PpMergeMode.MERGE_INTEGER, "3") + Info("color", PpMergeMode.OVERWRITE, "red") + Info("scale", PpMergeMode.MERGE_MULTIPLY, "2");
            XmlDocument newer = Profile(s_first, Info("count", PpMergeMode.MERGE_INTEGER, "5") + Info("color", PpMergeMode.OVERWRITE, "blue") +
                Info("scale", PpMergeMode.MERGE_MULTIPLY, "6"));
            XmlDocument change = Profile(s_first, older);
            List<string> errors = new List<string>();

            Assert.True(ProfileMerger.SubtractProfiles(newer, ref change, ref errors));
            Assert.Equal("2[1]", Values(change, "count"));
            Assert.Equal("blue[1]", Values(change, "color"));
            Assert.Equal("3[1]", Values(change, "scale"));

            XmlDocument result = Profile(s_first, older);
            Assert.True(ProfileMerger.AddProfiles(change, ref result, ref errors));
            Assert.Equal("5[1]", Values(result, "count"));
            Assert.Equal("blue[1]", Values(result, "color"));
            Assert.Equal("6[1]", Values(result, "scale"));
            Assert.Empty(errors);
        }

        private static string Info(string id, PpMergeMode mode, string value)
        {
            return "<info id=\"" + id + "\" mergemode=\"" + (int)mode + "\"><value src=\"1\">" + value + "</value></info>";
        }

        private static XmlDocument Profile(Guid source, string content)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<root><sources><src key=\"1\" ver=\"1\">" + source + "</src></sources><list id=\"profile\">" + content + "</list></root>");
            return doc;
        }

        /// <summary>
        /// The info's values as "value[src]", in document order.
        /// </summary>
        private static string Values(XmlDocument doc, string id)
        {
            List<string> values = new List<string>();
            foreach (XmlNode value in doc.SelectNodes("/root/list/info[@id='" + id + "']/value"))
                values.Add(value.InnerText + "[" + value.Attributes["src"].Value + "]");
            return string.Join(" ", values.ToArray());
        }
    }
}
