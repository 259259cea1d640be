/*
 * Holds only a parameter name, stored as given and exposed read-only.
 */
namespace System.Linq.Expressions
{
  public class ParameterExpression: Expression
  {
    private readonly string myName;

    public ParameterExpression(string name)
    {
      myName = name;
    }

    public string Name
    {
      get { return myName; }
    }
  }
}
