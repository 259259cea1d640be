using static JetBrains.UI.Application.HelpSystem;

namespace JetBrains.UI.Application
{
  public interface IShowHelp
  {
    /// <summary>
    /// Priority ranks this handler against other help handlers.
    /// </summary>
    double Priority { get; }
    HelpKind[] SupportedKinds { get; }

    /// <summary>
    /// Shows context help on <paramref name="keyword"/>.
    /// </summary>
    /// <param name="keyword">help keyword</param>
    /// <param name="kind">help kind</param>
    /// <returns>true if helpkind is supported and help is shown, otherwise - false</returns>
    bool ShowHelp(string keyword, HelpKind kind);
  }
}
