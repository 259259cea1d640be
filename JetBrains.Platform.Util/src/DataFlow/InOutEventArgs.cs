using System;
using System.Diagnostics;
using JetBrains.Annotations;

namespace JetBrains.DataFlow
{
  /// <SUMMARY>
  /// Provides additional information to event sinks. Used when the event sinks may possess more information on what
  /// should be done to handle the event but the event is sent along multiple consumers (and hence is not specific to
  /// any single one of them)
  /// </SUMMARY>
  /// <GENPARAM NAME="TIn">The type of the IN information.</GENPARAM>
  /// <GENPARAM NAME="TOut">The type of the OUT information.</GENPARAM>

  [DebuggerStepThrough]
  public class InOutEventArgs<TIn, TOut> : EventArgs
  {
    public InOutEventArgs(TIn @in, TOut @out)
    {
      myIn = @in;
      // Out is only a starting value; sinks may overwrite it, and the last sink to write it wins.
      Out = @out;
    }

    /// <summary>
    /// Out starts at default(TOut) until a sink sets it.
    /// </summary>
    public InOutEventArgs(TIn @in) : this(@in, default(TOut)) {}

    /// <SUMMARY>
    /// Gets additional information about the event.
    /// </SUMMARY>

    public TIn In
    {
      get { return myIn; }
    }

    private readonly TIn myIn;

    /// <SUMMARY>
    /// Gets or sets additional information supplied by the event sink.
    /// </SUMMARY>

    public TOut Out { get; set; }
  }
}
