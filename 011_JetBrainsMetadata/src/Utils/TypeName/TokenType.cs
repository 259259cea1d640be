namespace JetBrains.Metadata.Utils.TypeName
{
  /// <summary>
  /// Tokens of a type name as reflection writes it, such as
  /// "Ns.Outer+Inner`1[[System.Int32, mscorlib]][,]&amp;, Assembly".
  /// </summary>
  internal enum TokenType
  {
    Empty,
    End,
    Identifier,
    /// <summary>',' between generic arguments, or before the assembly name.</summary>
    Comma,
    OpenSqBracket,
    CloseSqBracket,
    /// <summary>'&amp;' of a by-reference type.</summary>
    Amperstand,
    /// <summary>'*' of a pointer type.</summary>
    Astrix,
    /// <summary>'`' before the generic argument count.</summary>
    Apostrof,
    AQN,
    QUALIFIER,
    GENARG,
    GENPARAM,
    RANK
  }
}
