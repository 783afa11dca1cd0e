/*
 * Represents one user's pending change on one server path as a value whose equality depends only
 * on the two strings, not on object identity. Equals and GetHashCode agree, so two instances built
 * from the same user and path count as one entry in hash-based collections that use the default
 * equality comparer.
 */
using System;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace selsanex.TFSConnector {
  /// <summary>
  /// Pair of user and server path of the item under TFS control.
  /// </summary>
  public class PendingChangesByUser: IEquatable<PendingChangesByUser>
  {
    /// <summary>
    /// User login name.
    /// </summary>
    public string User { get; set; }

    /// <summary>
    /// Full path on server of the item under TFS control.
    /// </summary>
    public string ServerPath { get; set; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="user">User login name.</param>
    /// <param name="serverPath">Server path of item under TFS control.</param>
    public PendingChangesByUser(string user, string serverPath)
    {
      User = user;
      ServerPath = serverPath;
    }

    /// <see cref="System.IEquatable{T}.Equals(T)"/>
    public bool Equals(PendingChangesByUser other)
    {
      // A null argument never equals an instance.
      if (ReferenceEquals(other, null))
      {
        return false;
      }

      if (ReferenceEquals(this, other))
      {
        return true;
      }

      return string.Equals(User, other.User) && ServerPath.Equals(other.ServerPath);
    }

    /// <see cref="System.Object.Equals(object)"/>
    public override bool Equals(object obj)
    {
      return Equals(obj as PendingChangesByUser);
    }

    // If Equals() returns true for a pair of objects 
    // then GetHashCode() must return the same value for these objects.
    /// <see cref="System.Object.GetHashCode()"/>
    public override int GetHashCode()
    {
      // Get hash code for the User.
      var hashUser = User == null ? 0 : User.GetHashCode();

      var hashServerPath = ServerPath.GetHashCode();

      // Combines the two string hashes with XOR. Equal User and ServerPath strings give equal
      // string hashes, so equal pairs always hash alike.
      return hashUser ^ hashServerPath;
    }
  }
}
