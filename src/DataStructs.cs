/*
 * Holds query results in two containers: items grouped under one branch path, and pending changes
 * grouped by owner name. Both are plain data with no validation.
 */
using Microsoft.TeamFoundation.VersionControl.Client;

namespace selsanex.TFSConnector {
  public class ExtendedItemsBranch {
    public  ExtendedItem[] ExtendedItems { get; set; }
    public string BranchPath { get; set; }

    public ExtendedItemsBranch(string branchPath, ExtendedItem[] extendedItems) {
      this.ExtendedItems = extendedItems;
      this.BranchPath = branchPath;
    }

  }

  public class AllPendingChanges {
    public string OwnerName { get; set; }
    public PendingChange[] PendingChanges { get; set; }
  }
}
