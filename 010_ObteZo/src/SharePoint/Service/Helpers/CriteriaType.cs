namespace ObteZo.SharePoint.Service.Helpers
{
  using Microsoft.SharePoint;

  /// <summary>
  /// Kinds of simple criterias
  /// </summary>
  public enum CriteriaType : int
  {
    /// <summary>
    /// ==
    /// </summary>
    Eq,

    /// <summary>
    /// !=
    /// </summary>
    Neq,

    /// <summary>
    /// >
    /// </summary>
    Gt,

    /// <summary>
    /// >=
    /// </summary>
    Geq,

    /// <summary>
    /// &lt;
    /// </summary>
    Lt,

    /// <summary>
    /// &lt;=
    /// </summary>
    Leq,

    /// <summary>
    /// x = null
    /// </summary>
    IsNull,

    /// <summary>
    /// x != null
    /// </summary>
    IsNotNull,

    /// <summary>
    /// Matches text fields whose value starts with the given string; the other members carry
    /// one-line XML doc comments and this one has none, so it gets none in generated docs.
    /// </summary>
    BeginsWith,

    /// <summary>
    /// x like '%y%'
    /// </summary>
    Contains,

    /// <summary>
    /// Date ranges overlap
    /// </summary>
    DateRangesOverlap,
  }
}
