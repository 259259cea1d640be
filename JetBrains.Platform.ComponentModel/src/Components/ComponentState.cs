/*
 * Lifecycle states of a component; Null, the zero value, is the default.
 */
namespace JetBrains.Application.Components
{
  public enum ComponentState
  {
    Null,
    Initializing,
    Initialized,
    Corrupted,
    Disposing,
    Disposed
  }
}
