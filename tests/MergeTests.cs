/*
 * Exercises merges between MAIN and a DEV branch of it, and merging during check-in, with
 * Table\Tab1.txt stored as OEM bytes. The constructor checks in three lines as the common base and
 * branches DEV from MAIN. change checks in a new text on one branch and then switches back to
 * MAIN, so each test sets up its source and target edits before merging MAIN into DEV. Merge asks
 * the user through message boxes, which MessageBoxAnswers closes with the next queued result, and
 * with No once the queue is empty.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using selsanex.TFSConnector;
using Xunit;

namespace TFSConnector.Tests
{
    public class MergeTests
    {
        private readonly TestServer server = new TestServer();
        private readonly TfsConnector connector;
        private const string Base = "L1\r\nL2\r\nL3\r\n";

        /// <summary>
        /// MAIN holds Table\Tab1.txt as OEM text and DEV is branched from it.
        /// </summary>
        public MergeTests()
        {
            connector = server.Connect();
            connector.GetLatest();
            var file = connector.CTfsInfo.BranchLocalPath + @"\Table\Tab1.txt";
            // Write creates the folders and the file, and its text is then replaced by the OEM
            // bytes of Base, so the repository holds OEM text that text() decodes.
            TestServer.Write(connector, @"Table\Tab1.txt", "");
            File.WriteAllBytes(file, connector.UnicodeToOem(Base));
            connector.AddItems(new[] { file }, "add");
            connector.CheckInItems(new[] { file }, "add", false);
            connector.CreateBranchWithComment("$/Nav/MAIN", "$/Nav/DEV", "DEV");
        }

        /// <summary>
        /// Gives, for example, WorkFolder\DEV\Table\Tab1.txt for DEV.
        /// </summary>
        private string path(string branch)
        {
            return server.WorkFolder + "\\" + branch + @"\Table\Tab1.txt";
        }

        private string text(string branch)
        {
            return connector.OemToUnicode(File.ReadAllBytes(path(branch)));
        }

        /// <summary>
        /// Checks in a new text of the file on that branch, then works on MAIN again.
        /// </summary>
        private void change(string branch, string newText)
        {
            // Switching to the branch and getting latest puts its copy of the file on disk before
            // checkout. Ending on MAIN lets every test start its merge from MAIN.
            connector.SetWorkingFolder("$/Nav/" + branch);
            connector.GetLatest();
            connector.CheckOutItems(new[] { path(branch) });
            File.WriteAllBytes(path(branch), connector.UnicodeToOem(newText));
            Assert.Equal(ResultCheckIn.Complete, connector.CheckInItems(new[] { path(branch) }, "change", false));
            connector.SetWorkingFolder("$/Nav/MAIN");
        }

        [Fact]
        public void MergeTakesChangesOfTheSourceOnly()
        {
            change("MAIN", "L1 MAIN\r\nL2\r\nL3\r\n");
            using (new MessageBoxAnswers(DialogResult.OK))
                Assert.Equal(ResultMerge.OK, connector.Merge("$/Nav/MAIN", "$/Nav/DEV", false));
            Assert.Equal("L1 MAIN\r\nL2\r\nL3\r\n", text("DEV"));
            Assert.True(connector.HasPendingChanges(path("DEV")));
        }

        [Fact]
        public void MergeSolvesChangesOnDifferentLinesAutomatically()
        {
            change("MAIN", "L1 MAIN\r\nL2\r\nL3\r\n");
            change("DEV", "L1\r\nL2\r\nL3 DEV\r\n");
            using (new MessageBoxAnswers(DialogResult.OK))
                Assert.Equal(ResultMerge.OK, connector.Merge("$/Nav/MAIN", "$/Nav/DEV", true));
            Assert.Equal("L1 MAIN\r\nL2\r\nL3 DEV\r\n", text("DEV"));
        }

        [Fact]
        public void ExternalToolSolvesAConflictWhenTheUserSaysSo()
        {
            change("MAIN", "Grüße aus MAIN\r\nL2\r\nL3\r\n");
            change("DEV", "Bäume in DEV\r\nL2\r\nL3\r\n");
            // A tool path that does not exist makes Merge stop with ExternalNotConfigured.
            connector.SetExternalMergeTool("/nonexistent/merge-tool", "%1 %2 %3");
            using (new MessageBoxAnswers(DialogResult.OK))
                Assert.Equal(ResultMerge.ExternalNotConfigured, connector.Merge("$/Nav/MAIN", "$/Nav/DEV", true));

            connector.SetExternalMergeTool("/bin/cp", "%2 %3");
            using (new MessageBoxAnswers(DialogResult.OK, DialogResult.No, DialogResult.No))
                Assert.Equal(ResultMerge.Canceled, connector.Merge("$/Nav/MAIN", "$/Nav/DEV", true));
            Assert.Equal("Bäume in DEV\r\nL2\r\nL3\r\n", text("DEV"));
            // Answering OK, then Yes, shows exactly two boxes and completes the merge. The tool's
            // copy leaves MAIN's text in DEV.
            using (var answers = new MessageBoxAnswers(DialogResult.OK, DialogResult.Yes))
            {
                Assert.Equal(ResultMerge.OK, connector.Merge("$/Nav/MAIN", "$/Nav/DEV", true));
                Assert.Equal(2, answers.Shown);
            }
            Assert.Equal("Grüße aus MAIN\r\nL2\r\nL3\r\n", text("DEV"));
        }

        [Fact]
        public void InteractiveMergeLeavesAConflictToTheUser()
        {
            change("MAIN", "L1 MAIN\r\nL2\r\nL3\r\n");
            change("DEV", "L1 DEV\r\nL2\r\nL3\r\n");
            using (new MessageBoxAnswers(DialogResult.OK, DialogResult.No))
                Assert.Equal(ResultMerge.Canceled, connector.Merge("$/Nav/MAIN", "$/Nav/DEV", false));
        }

        [Fact]
        public void MergeAndCheckinChecksInOrUndoes()
        {
            // MergeAndCheckin reports Completed and checks the merge in with a comment starting
            // with "MERGE ", leaving no pending change.
            change("MAIN", "L1 MAIN\r\nL2\r\nL3\r\n");
            using (new MessageBoxAnswers(DialogResult.OK))
                Assert.Equal(ResultMerge.Completed, connector.MergeAndCheckin("$/Nav/MAIN", "$/Nav/DEV", false));
            Assert.StartsWith("MERGE ", connector.GetItemHistory(path("DEV"))[0].Comment);
            Assert.Empty(connector.GetMyPendingChanges());

            change("MAIN", "L1 MAIN 2\r\nL2\r\nL3\r\n");
            change("DEV", "L1 DEV\r\nL2\r\nL3\r\n");
            // When the conflict is canceled, the pending merge is undone: no pending change
            // remains and DEV keeps its own text.
            using (new MessageBoxAnswers(DialogResult.OK, DialogResult.No))
                Assert.Equal(ResultMerge.Canceled, connector.MergeAndCheckin("$/Nav/MAIN", "$/Nav/DEV", false));
            Assert.Empty(connector.GetMyPendingChanges());
            Assert.Equal("L1 DEV\r\nL2\r\nL3\r\n", text("DEV"));
        }

        [Fact]
        public void MergeNeedsABranchRelationAndAMappedTarget()
        {
            Directory.CreateDirectory(Path.Combine(server.ServerFolder, "Other"));
            // $/Other has no branch relation to MAIN, giving NoMergeRelationShip. $/Other/DEV is a
            // branch but lies outside the mapped $/Nav, giving MergeFailure.
            Assert.Equal(ResultMerge.NoMergeRelationShip, connector.Merge("$/Nav/MAIN", "$/Other", false));
            Assert.Equal(ResultBranch.OK, connector.CreateBranchWithComment("$/Nav/MAIN", "$/Other/DEV", "unmapped"));
            Assert.Equal(ResultMerge.MergeFailure, connector.Merge("$/Nav/MAIN", "$/Other/DEV", false));
        }

        [Fact]
        public void CheckInMergesAnotherUsersChange()
        {
            connector.CheckOutItems(new[] { path("MAIN") });
            File.WriteAllBytes(path("MAIN"), connector.UnicodeToOem("L1\r\nL2\r\nL3 mine\r\n"));
            server.SecondUserChanges(@"Table\Tab1.txt", "L1 second\r\nL2\r\nL3\r\n");
            using (new MessageBoxAnswers(DialogResult.OK))
                Assert.Equal(ResultCheckIn.Complete, connector.CheckInItems(new[] { path("MAIN") }, "mine", false));
            Assert.Equal("L1 second\r\nL2\r\nL3 mine\r\n", TestServer.Content(connector.GetLatestVersionStream(path("MAIN"))));

            connector.CheckOutItems(new[] { path("MAIN") });
            File.WriteAllBytes(path("MAIN"), connector.UnicodeToOem("L1 mine again\r\nL2\r\nL3 mine\r\n"));
            server.SecondUserChanges(@"Table\Tab1.txt", "L1 second again\r\nL2\r\nL3 mine\r\n");
            using (new MessageBoxAnswers(DialogResult.OK, DialogResult.No))
                Assert.Equal(ResultCheckIn.MergeBreak, connector.CheckInItems(new[] { path("MAIN") }, "mine", false));
            Assert.Equal("second user", connector.GetItemHistory(path("MAIN"))[0].Comment);
        }
    }
}
