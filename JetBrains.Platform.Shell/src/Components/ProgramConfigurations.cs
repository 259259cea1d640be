using System;

namespace JetBrains.Application.Components
{
  /// <summary>
  /// The kinds of program a component is made for; a component marked with some of them is
  /// composed only into programs of those kinds (ALL: into every program).
  /// </summary>
  [Flags]
  public enum ProgramConfigurations
  {
    VS_ADDIN = 1 << 0,
    STANDALONE = 1 << 1,
    TEST = 1 << 2,
    COMMAND_LINE = 1 << 3,
    SYNELIO_BACKEND_AND_REMOTE = 1 << 4,
    COMMUNITY = 1 << 5,

    ALL_TOOLS = VS_ADDIN | STANDALONE | COMMAND_LINE,
    ALL = VS_ADDIN | STANDALONE | TEST | COMMAND_LINE | SYNELIO_BACKEND_AND_REMOTE | COMMUNITY,
    NOT_VS_ADDIN = ALL & ~VS_ADDIN,
  }
}
