using System;

namespace JetBrains.Metadata.Utils.TypeName
{
  /// <summary>
  /// Tokens of a type name as reflection writes it, such as
  /// "Ns.Outer+Inner`1[[System.Int32, mscorlib]][,]&amp;, Assembly". Each token kind is a bit; the
  /// upper-case members are the sets of tokens a grammar rule of the parser can start with.
  /// </summary>
  [Flags]
  internal enum TokenType
  {
    Empty = 0,
    End = 1 << 0,
    Identifier = 1 << 1,
    /// <summary>',' between generic arguments, or before the assembly name.</summary>
    Comma = 1 << 2,
    OpenSqBracket = 1 << 3,
    CloseSqBracket = 1 << 4,
    /// <summary>'&amp;' of a by-reference type.</summary>
    Amperstand = 1 << 5,
    /// <summary>'*' of a pointer type.</summary>
    Astrix = 1 << 6,
    /// <summary>'`' before the generic argument count.</summary>
    Apostrof = 1 << 7,

    /// <summary>An assembly-qualified name: empty, or a full name.</summary>
    AQN = End | Identifier,
    /// <summary>The generic argument list of a full name.</summary>
    GENPARAM = OpenSqBracket,
    /// <summary>One generic argument: bracketed with its assembly, or a bare full name.</summary>
    GENARG = OpenSqBracket | Identifier,
    /// <summary>A suffix: reference, pointer or array.</summary>
    QUALIFIER = Amperstand | Astrix | OpenSqBracket,
    /// <summary>Each comma in an array suffix adds a dimension.</summary>
    RANK = Comma
  }
}
