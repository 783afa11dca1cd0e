/*
 * Test helper: a new stand-in server folder with one team project and a work folder, both under
 * a fresh temporary folder, and a connector connected to them as a caller connects.
 */
using System;
using System.IO;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using selsanex.TFSConnector;

namespace TFSConnector.Tests
{
    public class TestServer
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "tfs-" + Guid.NewGuid().ToString("N"));
        public readonly string Project = "Nav";
        public string ServerFolder { get { return Path.Combine(Root, "server"); } }
        public string WorkFolder { get { return Path.Combine(Root, "work"); } }

        public TestServer()
        {
            Directory.CreateDirectory(Path.Combine(ServerFolder, Project));
        }

        public VersionControlServer Vcs
        {
            get { return (VersionControlServer)new TfsTeamProjectCollection(new Uri(ServerFolder)).GetService(typeof(VersionControlServer)); }
        }

        public TfsConnector Connect(int language = 1031)
        {
            var result = ResultInit.None;
            return Connect(ref result, WorkFolder, language);
        }

        public TfsConnector Connect(ref ResultInit result, string workFolder, int language = 1031)
        {
            return new TfsConnector().Connect(ref result, ServerFolder, "server", Project, workFolder,
                "Conflicts: ", "Not resolved. Go on?", "Resolved?", "Warning", language, "", "");
        }
    }
}
