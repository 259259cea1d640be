// Stand-in (stubs/ReSharperEngine): what the engine asks whether a long operation is to stop.
namespace JetBrains.ReSharper.Psi
{
  public interface IInterruptable
  {
    bool IsInterrupted { get; }
  }

  /// <summary>Never asks to stop.</summary>
  public sealed class NullInterruptable : IInterruptable
  {
    public static readonly NullInterruptable Instance = new NullInterruptable();

    private NullInterruptable()
    {
    }

    public bool IsInterrupted
    {
      get { return false; }
    }
  }
}
