/*
 * Declares plain enumerations. Each one sets its first member explicitly to zero and numbers the
 * rest upward by one, so the default value of any field of these types is its first member.
 */
namespace selsanex.TFSConnector {
  public enum TfsItemState {
    /// <summary>
    /// Newer is 1, Older is 2, VersionDifferent is 3 and NotExistOnServer is 4.
    /// </summary>
    Equal = 0,
    Newer,
    Older,
    VersionDifferent,
    NotExistOnServer
  }

  public enum TfsItemStatus {
    [StringValue("")]
    NotUnderTfs = 0,
    [StringValue("CheckedIn")]
    CheckedIn,
    [StringValue("CheckedOut")]
    CheckedOut,
    [StringValue("NEW")]
    NEW
  }
  public enum ResultGetLatest {
    None = 0,
    Updated,
    Error
  }
  public enum ResultConflictSolve {
    Solved = 0,
    ExternalToolError,
    NoChanges,
    NotSolved,
    Saved
  }

  public enum ResultMerge {
    Completed = 0,
    Error,
    Canceled,
    NoMergeRelationShip,
    MergeFailure,
    ExternalNotConfigured,
    OK
  }

  public enum ResultCheckLanguage {
    Ok = 0,
    Error,
    NotExistOnServer,
    LanguageOk,
    LanguageUnequal
  }

  public enum ResultCheckIn {
    Complete = 0,
    Error,
    MergeBreak,
    NoSourcesFounded,
    ItemsNotCheckedOut
  }

  public enum ResultBranch {
    OK = 0,
    Error,
    CanNotDelete,
    ItemExist,
    ItemNotExist,
    MappingError
  }

  public enum ResultLabel {
    OK = 0,
    Error
  }

  public enum ResultInit {
    None = 0,
    ServerConnectionError,
    ProjectConnectionError,
    WorkfolderIsMapped,
    UnknownError,
    WrongClientLanguage,
    LanguageCreationError,
    ProjectAllowMultipleCheckout
  }

  public enum ResultCheckWorkSpace {
    /// <summary>
    /// Because WorkspaceExist is zero, an unset ResultCheckWorkSpace value reads as WorkspaceExist
    /// rather than OK, and OK has the value 3.
    /// </summary>
    WorkspaceExist = 0,
    MappingConflict,
    Error,
    OK
  }
}
