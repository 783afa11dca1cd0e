/*
 * Tests the connector's work item handling on a TestServer rebuilt for each test, because xUnit
 * constructs the class anew for each one. The constructor seeds work item files, connects and gets
 * latest. The tests then filter items and check that add, check-in and remove calls apply their
 * work item actions, reading the results back through GetWorkItems and GetItemHistory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;
using Xunit;

namespace TFSConnector.Tests
{
    public class WorkItemTests
    {
        private readonly TestServer server;
        private readonly TfsConnector connector;

        public WorkItemTests()
        {
            server = new TestServer(true);
            // Each line holds an id, type and state, then a fourth field, separated by semicolons;
            // ids 1 to 4 cover both types in both states.
            File.WriteAllLines(Path.Combine(server.ServerFolder, "Nav", "WorkItems.txt"), new[] { "1;Bug;Active;Crash", "2;Bug;Closed;Typo", "3;Task;Active;Docs", "4;Task;Closed;Old" });
            Directory.CreateDirectory(Path.Combine(server.ServerFolder, "Other"));
            // Item 9 lies outside Nav, and the filter test expects it never to appear.
            File.WriteAllLines(Path.Combine(server.ServerFolder, "Other", "WorkItems.txt"), new[] { "9;Bug;Active;Elsewhere" });
            connector = server.Connect();
            connector.GetLatest();
        }

        private string[] stateOf(int id)
        {
            // Returning an array lets assertions check both that one item matches and what its
            // state is.
            return connector.GetWorkItems(null, null).Where(item => item.Id == id).Select(item => item.State).ToArray();
        }

        [Fact]
        public void GetWorkItemsFiltersByTypeAndState()
        {
            Assert.Equal(new[] { 1 }, connector.GetWorkItems("Bug", "Active").Select(item => item.Id));
            // A null argument skips that criterion, so both Task items return.
            Assert.Equal(new[] { 3, 4 }, connector.GetWorkItems("Task", null).Select(item => item.Id));
            Assert.Equal(new[] { 1, 2, 3, 4 }, connector.GetWorkItems(null, null).Select(item => item.Id));
        }

        [Fact]
        public void CheckInsLinkAndResolveWorkItems()
        {
            var file = TestServer.Write(connector, @"Table\Tab1.txt", "v1");
            Assert.True(connector.AddItems(new[] { file }, "add", new Dictionary<int, WorkItemCheckinAction> { { 1, WorkItemCheckinAction.Associate } }));
            Assert.Equal(new[] { 1 }, connector.GetItemHistory(file)[0].WorkItems.Select(item => item.Id));
            // Associate links the item but leaves its state unchanged.
            Assert.Equal(new[] { "Active" }, stateOf(1));

            connector.CheckOutItems(new[] { file });
            File.WriteAllText(file, "v2");
            Assert.Equal(ResultCheckIn.Complete, connector.CheckInItems(new[] { file }, "fix", false, new Dictionary<int, WorkItemCheckinAction> { { 1, WorkItemCheckinAction.Resolve } }));
            Assert.Equal(new[] { "Resolved" }, stateOf(1));

            connector.CheckOutItems(new[] { file });
            // Item 99 does not exist, so the check-in fails and the history still starts with the
            // fix changeset.
            Assert.Equal(ResultCheckIn.Error, connector.CheckInItems(new[] { file }, "bad", false, new Dictionary<int, WorkItemCheckinAction> { { 99, WorkItemCheckinAction.Associate } }));
            Assert.Equal("fix", connector.GetItemHistory(file)[0].Comment);
            // Releases the checkout the failed check-in left behind.
            connector.UndoItems(new[] { file });

            // Item 3 is resolved even though the file was only ever linked to item 1.
            Assert.True(connector.RemoveItems(new[] { file }, "remove", new Dictionary<int, WorkItemCheckinAction> { { 3, WorkItemCheckinAction.Resolve } }));
            Assert.Equal(new[] { "Resolved" }, stateOf(3));
            Assert.Null(connector.GetItemHistory(file));
        }
    }
}
