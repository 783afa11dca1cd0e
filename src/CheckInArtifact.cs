/*
 * Plain record of one item being checked in: its local and server paths, team project and change
 * type as text, all set by the constructor.
 */
namespace selsanex.TFSConnector
{
    public class CheckInArtifact
    {
        public string ServerItem;
        public string Item;
        public string TeamProject;
        public string ChangeType;

        public CheckInArtifact(string item, string serverItem, string teamProject, string changeType)
        {
            ServerItem = serverItem;
            Item = item;
            TeamProject = teamProject;
            ChangeType = changeType;
        }
    }
}
