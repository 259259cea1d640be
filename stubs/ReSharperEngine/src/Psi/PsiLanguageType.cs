// Stand-in (stubs/ReSharperEngine): a language the analysis engine understands. Only C# is known.
namespace JetBrains.ReSharper.Psi
{
  public sealed class PsiLanguageType
  {
    public static readonly PsiLanguageType CSharp = new PsiLanguageType("C#");

    public string Name { get; private set; }

    private PsiLanguageType(string name)
    {
      Name = name;
    }

    public override string ToString()
    {
      return Name;
    }
  }
}
