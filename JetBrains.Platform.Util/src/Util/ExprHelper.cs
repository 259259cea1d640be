/*
 * Gets member metadata from lambdas such as x => x.Name, so a member can be named without a string
 * literal. Only a body that is itself a member access is accepted. A conversion wrapped around it,
 * as with a value-type member cast to object, throws.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace JetBrains.Util
{
  public static class ExprHelper<TEntity>
  {
    public static PropertyInfo PropertyInfoOf<TResult>(Expression<Func<TEntity, TResult>> expr)
    {
      var memberExpr = expr.Body as MemberExpression;
      if (memberExpr == null)
        throw new ArgumentException("Not a member access.");
      var propInfo = memberExpr.Member as PropertyInfo;
      if (propInfo == null)
        throw new ArgumentException("Not a property access.");
      return propInfo;
    }

    /// <summary>
    /// Unlike PropertyInfoOf, this also accepts fields, and it reports a body that is not a member
    /// access with InvalidOperationException rather than ArgumentException.
    /// </summary>
    public static MemberInfo InfoOf<TResult>(Expression<Func<TEntity, TResult>> expr)
    {
      var memberExpr = expr.Body as MemberExpression;
      if (memberExpr == null)
        throw new InvalidOperationException("Not a member access.");
      return memberExpr.Member;
    }

    public static string NameOf<TResult>(Expression<Func<TEntity, TResult>> expr)
    {
      return InfoOf(expr).Name;
    }
  }
}
