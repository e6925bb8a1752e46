/*
 * Checks three pieces of the roll-up core directly, without a running Service: the WorkItemNode
 * tree sums and the DGML diagram drawn from them, WorkItemFieldCollection's choice of roll-up
 * fields from a stub store, and Settings read back from the stored registry string.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using TfsRollUp.Core;
using Xunit;

namespace TfsRollUp.Tests
{
    public class RulesTests
    {
        [Fact]
        public void WorkItemNodeTotalsEveryLevelAndDrawsTheCalculation()
        {
            // Tree: 1 (0) over 2 (2) and 5 (5), with 2 over 3 (3) and 4 (4.5); a total sums the
            // children's values and totals, so 2 totals 3 + 4.5 = 7.5 and 1 totals 2 + 7.5 + 5 =
            // 14.5.
            var root = new WorkItemNode(null, 1, 0.0);
            var story = new WorkItemNode(root, 2, 2.0);
            new WorkItemNode(story, 3, 3.0);
            new WorkItemNode(story, 4, 4.5);
            new WorkItemNode(root, 5, 5.0);

            Assert.Equal(14.5, root.CalculateChildren());
            Assert.Equal(7.5, story.TotalUnitOfTimeChildren);

            var links = new[] { new WorkItemLinkInfo(0, 1), new WorkItemLinkInfo(1, 2), new WorkItemLinkInfo(2, 3), new WorkItemLinkInfo(2, 4), new WorkItemLinkInfo(1, 5) };
            var dgml = root.CalculationResult(links, "http://localhost/edit?id={0}");
            XDocument.Parse(dgml);
            Assert.Contains("<Node Id=\"1\" TSWA=\"1\" Label=\"1 (0:14.5)\" />", dgml);
            Assert.Contains("<Node Id=\"2\" TSWA=\"2\" Label=\"2 (2:7.5)\" />", dgml);
            // Diagram links run from child to parent, the reverse of each link info, and the (0,
            // 1) root entry draws no link.
            Assert.Contains("<Link Source=\"4\" Target=\"2\" />", dgml);
            Assert.Contains("<Link Source=\"5\" Target=\"1\" />", dgml);
            Assert.DoesNotContain("Source=\"1\" Target=\"0\"", dgml);
            Assert.Contains("ReferenceTemplate=\"http://localhost/edit?id={0}\"", dgml);

            // A template with an ampersand must be escaped in the XML and parse back to the same
            // text.
            var linkWithTwoParameters = "http://localhost/edit?view=full&id={0}";
            var property = XDocument.Parse(root.CalculationResult(links, linkWithTwoParameters)).Descendants().Single(p => p.Name.LocalName == "Property");
            Assert.Equal(linkWithTwoParameters, property.Attribute("ReferenceTemplate").Value);
        }

        [Fact]
        public void FieldCollectionListsOnlyEnabledDoubleRollUpFieldsWithTheirSource()
        {
            // The stub keeps one store per URI, so the FieldRules address gives this test a store
            // of its own.
            var store = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(new Uri("http://localhost:8080/tfs/FieldRules")).GetService<WorkItemStore>();
            store.AddField("Demo", "Task", "Effort", FieldType.Double, null);
            store.AddField("Demo", "Task", "Alm.RollUp.Effort", FieldType.Double, "Sum of the children (Enabled)");
            store.AddField("Demo", "Task", "Alm.RollUp.Size", FieldType.Double, "Sum of the children");
            store.AddField("Demo", "Task", "Alm.RollUp.Points", FieldType.Double, null);
            store.AddField("Demo", "Task", "Alm.RollUp.Title", FieldType.String, "(Enabled)");
            store.AddField("Demo", "Task", "Work", FieldType.Double, "(Enabled)");

            var fieldCollection = new WorkItemFieldCollection(store);

            // Only Alm.RollUp.Effort qualifies: Size lacks (Enabled) in its help text, Points has
            // none, Title is a string, and Work is enabled but lacks the Alm.RollUp. prefix; the
            // list gives the roll-up field followed by its source Effort.
            Assert.Equal(new[] { "Alm.RollUp.Effort", "Effort" }, fieldCollection.GetRollUpFieldList("Demo", "Task"));
            // A type or project the store lacks gives null rather than an empty list.
            Assert.Null(fieldCollection.GetRollUpFieldList("Demo", "Bug"));
            Assert.Null(fieldCollection.GetRollUpFieldList("Other", "Task"));
        }

        [Fact]
        public void SettingsAreReadFromTheStoredRegistryValue()
        {
            var requestContext = new TeamFoundationServiceHost("SettingsRules", "S-1-5-20").SystemRequestContext;
            // The stored string holds the enable flag, a link and then monitored ids, and the
            // empty entry between 3 and 7 still lets both ids be read.
            requestContext.GetService<TeamFoundationRegistryService>().SetValue(requestContext, "/Alm.TfsRollUpPlugin/Settings", "False,http://old/{0},3,,7");

            var settings = Settings.FromString(requestContext);

            Assert.False(settings.EnableRollUpProcesing);
            Assert.True(settings.IsWorkItemOnMonitorList(3));
            Assert.True(settings.IsWorkItemOnMonitorList(7));
            Assert.False(settings.IsWorkItemOnMonitorList(4));
            Assert.Equal("http://localhost:8080/tfs/web/UI/Pages/WorkItems/WorkItemEdit.aspx?id={0}", settings.TswaLink);
        }
    }
}
