/*
 * Checks the outcomes of connecting a TfsConnector. A first connect to an empty project creates
 * the MAIN folder and a Language.txt holding the language number. It also maps the work folder in
 * a workspace named NavisionWorkspace for the current Windows user. A later connect must pass the
 * same language, and a bad server, an unknown project or an already mapped work folder each yield
 * a null connector and a ResultInit code through the ref argument. The file also covers OEM text
 * conversion, the ConnectedTfs client registry, enum string labels and the StringNumeric split.
 */
using System;
using System.IO;
using System.Security.Principal;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;
using Xunit;

namespace TFSConnector.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectOnNewProjectCreatesMainAndLanguageAndMapsTheWorkFolder()
        {
            var server = new TestServer();
            var result = ResultInit.None;
            // Connect reports through the ref result and leaves it at None when it succeeds.
            Assert.NotNull(server.Connect(ref result, server.WorkFolder));
            Assert.Equal(ResultInit.None, result);
            var vcs = server.Vcs;
            Assert.True(vcs.ServerItemExists("$/Nav/MAIN", VersionSpec.Latest, DeletedState.NonDeleted, ItemType.Folder));
            // The language passed to Connect, 1031 by default in TestServer, is stored as the text
            // of $/Nav/Language.txt.
            Assert.Equal("1031", TestServer.Content(vcs.GetItem("$/Nav/Language.txt", VersionSpec.Latest).DownloadFile()));
            var workspace = vcs.GetWorkspace("NavisionWorkspace", WindowsIdentity.GetCurrent().Name);
            Assert.Equal(server.WorkFolder, workspace.GetLocalItemForServerItem("$/Nav"));
        }

        [Fact]
        public void ConnectAgainChecksTheLanguage()
        {
            var server = new TestServer();
            Assert.NotNull(server.Connect(1031));
            // Connecting again with the same language succeeds. A different language gives no
            // connector and WrongClientLanguage.
            Assert.NotNull(server.Connect(1031));
            var result = ResultInit.None;
            Assert.Null(server.Connect(ref result, server.WorkFolder, 1033));
            Assert.Equal(ResultInit.WrongClientLanguage, result);
        }

        [Fact]
        public void ConnectReportsServerProjectAndMappingErrors()
        {
            var server = new TestServer();
            var result = ResultInit.None;
            // The server argument points at a folder that does not exist under the root, so
            // connection fails at the server step.
            var connector = new TfsConnector().Connect(ref result, Path.Combine(server.Root, "none"), "server", "Nav", server.WorkFolder, "", "", "", "", 1031, "", "");
            Assert.Null(connector);
            Assert.Equal(ResultInit.ServerConnectionError, result);

            // The server folder exists but holds no project named Unknown, so the failure moves on
            // to the project step.
            connector = new TfsConnector().Connect(ref result, server.ServerFolder, "server", "Unknown", server.WorkFolder, "", "", "", "", 1031, "", "");
            Assert.Null(connector);
            Assert.Equal(ResultInit.ProjectConnectionError, result);

            // A workspace owned by another user already maps a server path to the same local work
            // folder, so Connect refuses with WorkfolderIsMapped.
            server.Vcs.CreateWorkspace("Other", "other").CreateMapping(new WorkingFolder("$/Nav/MAIN", server.WorkFolder));
            Assert.Null(server.Connect(ref result, server.WorkFolder));
            Assert.Equal(ResultInit.WorkfolderIsMapped, result);
        }

        [Fact]
        public void OemConversionRoundTrips()
        {
            var connector = new TestServer().Connect();
            // The expected bytes are the OEM form of the text, and OemToUnicode must give back the
            // original string, including its non-ASCII letter.
            var oem = connector.UnicodeToOem("Straße");
            Assert.Equal(new byte[] { 0x53, 0x74, 0x72, 0x61, 0xE1, 0x65 }, oem);
            Assert.Equal("Straße", connector.OemToUnicode(oem));
        }

        [Fact]
        public void ConnectedTfsRegistersClientsAndChangesTheirBranch()
        {
            // Clear runs first so that entries left from earlier use of the same instance do not
            // affect Exist.
            var registry = ConnectedTfs.GetInstance();
            registry.Clear();
            var info = new ConnectedTfsInformation { ServerUrl = "/srv", ProjectName = "Nav", BranchServerPath = "$/Nav/MAIN", BranchLocalPath = @"C:\w\MAIN" };
            registry.AddClient(info);
            Assert.True(registry.Exist("/srv", "Nav", "$/Nav/MAIN"));
            Assert.False(registry.Exist("/srv", "Nav", "$/Nav/DEV"));

            // ChangeBranch is expected to find the client by server and project and to update the
            // registered object itself, so info sees the new local path and Exist now finds DEV.
            registry.ChangeBranch(new ConnectedTfsInformation { ServerUrl = "/srv", ProjectName = "Nav", BranchServerPath = "$/Nav/DEV", BranchLocalPath = @"C:\w\DEV" });
            Assert.Equal(@"C:\w\DEV", info.BranchLocalPath);
            Assert.True(registry.Exist("/srv", "Nav", "$/Nav/DEV"));

            // RemoveClient drops the entry. Clear likewise empties what AddClient put back.
            registry.RemoveClient(info);
            Assert.False(registry.Exist("/srv", "Nav", "$/Nav/DEV"));
            registry.AddClient(info);
            registry.Clear();
            Assert.False(registry.Exist("/srv", "Nav", "$/Nav/DEV"));
        }

        [Fact]
        public void EnumLabelsAndStringNumericSplit()
        {
            // GetString gives the enum member's name, except for NotUnderTfs, which maps to an
            // empty string.
            Assert.Equal("CheckedOut", TfsItemStatus.CheckedOut.GetString());
            Assert.Equal("", TfsItemStatus.NotUnderTfs.GetString());

            // For "Tab 18;" the text part is Tab and the numeric part is expected as "18 ", with a
            // space in place of the semicolon. A string with no digits is trimmed to its text and
            // leaves NumericString null.
            var split = StringNumeric.GetStringNumeric("Tab 18;");
            Assert.Equal("Tab", split.TextString);
            Assert.Equal("18 ", split.NumericString);
            split = StringNumeric.GetStringNumeric("  Code  ");
            Assert.Equal("Code", split.TextString);
            Assert.Null(split.NumericString);
        }
    }
}
