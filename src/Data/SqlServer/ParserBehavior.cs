namespace Devart.Data.SqlServer
{
  /// <summary>
  /// Specifies which parts of a statement the parser reads.
  /// </summary>
  public enum ParserBehavior
  {
    /// <summary>
    /// The whole statement is read.
    /// </summary>
    All
  }
}
