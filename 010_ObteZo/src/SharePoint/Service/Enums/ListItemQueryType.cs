namespace ObteZo.SharePoint.Service.Enums
{
  /// <summary>
  /// Enum used for providing type of queried objects.
  /// </summary>
  [System.Flags]
  public enum ListItemQueryType : int
  {
    /// <summary>
    /// Query ListItems
    /// </summary>
    ListItem = 0x00000001,

    /// <summary>
    /// Query Documents
    /// </summary>
    Document = 0x00000002,

    /// <summary>
    /// Query Folders
    /// </summary>
    Folder = 0x00000004,

    /// <summary>
    /// Query the items that carry a document (the documents search); the same query as Document
    /// </summary>
    DocumentAndListItem = Document,

    /// <summary>
    /// Query all kinds of objects
    /// </summary>
    All = 0x0000000F
  }
}
