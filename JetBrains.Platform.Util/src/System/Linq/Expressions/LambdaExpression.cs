/*
 * Holds a lambda's body and read-only parameter list exactly as given, with no checks.
 * Expression<T> adds only a type parameter and forwards both values to the base.
 */
namespace System.Linq.Expressions
{
  using System.Collections.ObjectModel;

  public class LambdaExpression: Expression
  {
    private readonly Expression myBody;
    private readonly ReadOnlyCollection<ParameterExpression> myParameters;

    public LambdaExpression(Expression body, ReadOnlyCollection<ParameterExpression> parameters)
    {
      myBody = body;
      myParameters = parameters;
    }

    public Expression Body
    {
      get { return myBody; }
    }

    public ReadOnlyCollection<ParameterExpression> Parameters
    {
      get { return myParameters; }
    }
  }

  public class Expression<T> : LambdaExpression
  {
    public Expression(Expression body, ReadOnlyCollection<ParameterExpression> parameters)
      : base(body, parameters)
    { }
  }
}
