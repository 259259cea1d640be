/*
 * Stores a target expression and the MemberInfo it accesses, exactly as passed; the constructor
 * checks neither for null.
 */
namespace System.Linq.Expressions
{
  using System.Reflection;

  public class MemberExpression : Expression
  {
    private readonly Expression myExpression;
    private readonly MemberInfo myMember;

    public MemberExpression(Expression expression, MemberInfo member)
    {
      myExpression = expression;
      myMember = member;
    }

    public Expression Expression
    {
      get { return myExpression; }
    }

    public MemberInfo Member
    {
      get { return myMember; }
    }
  }
}
