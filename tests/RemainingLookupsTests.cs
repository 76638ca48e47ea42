/*
 * Checks the read-only lookup classes against the files a DataFolder provides. Each one is asked
 * for a key it holds and for one it does not, and a missing entry comes back as an empty string, 0
 * or an empty list rather than null or an exception. RiskCriterias is also read from a file
 * written in the test, to show how it treats values that are not numbers.
 */
using CymeVio;
using Xunit;

namespace Security.Tests
{
    // The classes that only read their file: access codes, help topics, module strings, risk
    // criteria and shadowed files.
    public class RemainingLookupsTests
    {
        [Fact]
        public void AccessCodeDescriptionIsFoundByBitPosition()
        {
            using (new DataFolder())
            {
                AccessCodes codes = new AccessCodes();
                // The key is a bit position passed as a string: position 1 reads Write, and
                // position 9 has no entry.
                Assert.Equal("Write", codes.GetAccessCodeDescription("1"));
                Assert.Equal("", codes.GetAccessCodeDescription("9"));
            }
        }

        [Fact]
        public void HelpTopicTextIsFoundByName()
        {
            using (new DataFolder())
            {
                HelpTopics topics = new HelpTopics();
                Assert.StartsWith("A policy sets", topics.GetText("Policies"));
                Assert.Equal("", topics.GetText("Missing"));
                // Even a name that cannot be parsed as a lookup gives an empty string instead of
                // an exception.
                Assert.Equal("", topics.GetText("[unparsable"));
            }
        }

        [Fact]
        public void ModuleStringsArePlainAndFormatted()
        {
            using (new DataFolder())
            {
                ModuleStrings strings = new ModuleStrings();
                // Before SetModule picks a module, a string id resolves to an empty string.
                Assert.Equal("", strings.GetString("1"));
                strings.SetModule("E_service");
                Assert.Equal("The service started.", strings.GetString("1"));
                // GetFormatedString fills the string's placeholder from its extra arguments.
                // Called with none, as below, it returns an empty string instead of the unfilled
                // text.
                Assert.Equal("The service could not reach computer PC01.", strings.GetFormatedString("2", "PC01"));
                Assert.Equal("", strings.GetString("3"));
                Assert.Equal("", strings.GetFormatedString("2"));
            }
        }

        [Fact]
        public void RiskThresholdsAndDeviceCategoriesAreRead()
        {
            using (DataFolder data = new DataFolder())
            {
                RiskCriterias risks = new RiskCriterias();
                // These thresholds and category lists come from the risk file the folder starts
                // with.
                Assert.Equal(10, risks.AgentInstalled);
                Assert.Equal(5, risks.NoNetworkControl);
                Assert.Equal(1, risks.LowRiskDevices);
                Assert.Equal(new[] { 1, 2 }, risks.HighRiskDeviceCategories);
                Assert.Equal(new[] { 3 }, risks.MediumRiskDeviceCategories);

                // Each Risk element is keyed by its name attribute; its text is the threshold and
                // its categories attribute is a comma list.
                System.IO.File.WriteAllText(data.File("riskcriterias.xml"),
                    "<ESECConfiguration><RiskCriterias><Risk name='AgentInstalled'>x</Risk>" +
                    "<Risk name='HighRiskDevices' categories='1,,x'>7</Risk></RiskCriterias></ESECConfiguration>");
                risks = new RiskCriterias();
                // A threshold that is not a number reads as 0. The categories list 1,,x, with
                // three items and two of them not numbers, gives the two values 1 and 0. A risk
                // absent from the file leaves its category list empty.
                Assert.Equal(0, risks.AgentInstalled);
                Assert.Equal(7, risks.HighRiskDevices);
                Assert.Equal(new[] { 1, 0 }, risks.HighRiskDeviceCategories);
                Assert.Empty(risks.LowRiskDeviceCategories);
            }
        }

        [Fact]
        public void ShadowedFilesAndTheirAccessesAreWalked()
        {
            using (new DataFolder())
            {
                Shadowing shadowing = new Shadowing();
                // The access cursor works within the current file. After MoveNextAccess runs out,
                // MoveNextFile finds no second file.
                Assert.True(shadowing.MoveFirstFile());
                Assert.Equal("report.doc", shadowing.GetFileProperty("originalName"));
                Assert.True(shadowing.MoveFirstAccess());
                Assert.Equal("alice", shadowing.GetAccessProperty("user"));
                Assert.True(shadowing.MoveNextAccess());
                Assert.Equal("bob", shadowing.GetAccessProperty("user"));
                Assert.Equal("", shadowing.GetAccessProperty("missing"));
                Assert.False(shadowing.MoveNextAccess());
                Assert.False(shadowing.MoveNextFile());

                Assert.False(shadowing.MoveToFile("none.dat"));
                // MoveToFile finds the file by a name other than its originalName value, and
                // MoveFirstAccess then starts over from that file's first access.
                Assert.True(shadowing.MoveToFile("0001.dat"));
                Assert.True(shadowing.MoveFirstAccess());
                Assert.Equal("alice", shadowing.GetAccessProperty("user"));
            }
        }
    }
}
