namespace JetBrains.Metadata.IL
{
  /// <summary>How an instruction passes control on (ECMA-335 III, "control flow" of each instruction).</summary>
  public enum FlowControl
  {
    Next,
    Branch,
    ConditionalBranch,
    Switch,
    Call,
    Return,
    Throw,
    Break,
    /// <summary>Prefix: gives information about the next instruction.</summary>
    Meta
  }
}
