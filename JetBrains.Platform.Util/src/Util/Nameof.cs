/*
 * Returns the name of the member that a lambda body accesses; for example, Property(x => x.Length)
 * gives "Length". nameof<T> takes a lambda over a T, and nameof takes a parameterless lambda. Any
 * body that is not a plain member access, such as a method call or a boxing conversion, throws
 * ArgumentException.
 */
using System;
using System.Linq.Expressions;

namespace JetBrains.Util
{
  public static class nameof<T>
  {
    public static string Property<TV>(Expression<Func<T, TV>> property)
    {
      var expressionBody = property.Body as MemberExpression;
      if (expressionBody == null)
        throw new ArgumentException("'expression' should be a member expression");
      return expressionBody.Member.Name;
    }
  }

  public static class nameof
  {
    public static string Property<TV>(Expression<Func<TV>> property)
    {
      var expressionBody = property.Body as MemberExpression;
      if (expressionBody == null)
        throw new ArgumentException("'expression' should be a member expression");
      return expressionBody.Member.Name;
    }
  }
}
