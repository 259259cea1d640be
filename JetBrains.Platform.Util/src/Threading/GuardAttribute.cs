using System;

namespace JetBrains.Threading
{
  /// <summary>
  /// These values are meant for GuardAttribute to mark the guard state a member requires.
  /// </summary>
  public enum Rgc
  {
    // Условно назовём "guarded" – защищённым любой примитив синхронизации.
    Guarded = 0,
    /// <summary>Invariant members never require structural write access be performed atomically. In other words, there is not operation which should always be performed together with this member to preserve a valid structural state invariant.</summary>
    Invariant = 1,
    /// <summary>Special members are allowed to break state invariant (that's what atomicity is about) or do something unusual with guard. See the method description.</summary>
    Special = 2,
    /// <summary>Invalid members must not run under the guard at all: they do their own locking or run outside of the guarded model.</summary>
    Invalid = 4,
    /// <summary>Shell members run under the shell's own locks (and may release them), not under a model guard.</summary>
    Shell = 8,
    /// <summary>Any members may be called both inside and outside the guard: they hand the guarded work on to be run later in the guarded context.</summary>
    Any = 16,
    /// <summary>Writing members change the model and must run with write access under the guard.</summary>
    Writing = 32,
    /// <summary>Invisible members work on what the user does not see (yet), so their guard state does not matter to the view.</summary>
    Invisible = 64,
    /// <summary>Invocation members run what they are given (handlers, signals, actions), which may do anything; the guard must allow it.</summary>
    Invocation = 128,
    /// <summary>ReadAccess members need read access to the model while they run.</summary>
    ReadAccess = 256,
    /// <summary>Reentrancy members may be entered again, through what they run, before they return.</summary>
    Reentrancy = 512,
    /// <summary>Invalidated members run when the state they mirror was changed elsewhere, to pull it in again; they may run while that state is already gone, and check for it themselves.</summary>
    Invalidated = 1024,
    /// <summary>NoTerminationCheck members may be called after their owner's lifetime has ended; they do not check it and stop on their own where nothing is left to do.</summary>
    NoTerminationCheck = 2048,
    /// <summary>Ui members run on the UI thread, where the window messages and the view's events that drive them come in.</summary>
    Ui = 4096
  }

  /// <summary>
  /// Specifies the required reentrancy guard state for a member.
  /// Should be used in conjunction with <see cref="IReentrancyGuard"/>.
  /// </summary>
  public sealed class GuardAttribute : Attribute
  {
    #region .ctor

    /// <summary>
    /// No particular guard state named: the member keeps the default, <see cref="Rgc.Guarded"/>.
    /// </summary>
    public GuardAttribute()
    {
    }

    public GuardAttribute(Rgc context)
    {
      _context = context;
    }

    #endregion

    #region API

    /// <summary>
    /// Guard context for the annotated member.
    /// </summary>
    public Rgc Context
    {
      get { return _context; }
    }

    #endregion

    private readonly Rgc _context;
  }
}
