/*
 * Static factories for the small expression node classes defined alongside. Each one calls a node
 * constructor, and only the MethodInfo-based Property overload looks anything up first.
 */
namespace System.Linq.Expressions
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;

  public class Expression
  {
    public static MemberExpression Field(Expression expr, FieldInfo field)
    {
      return new MemberExpression(expr, field);
    }

    public static MemberExpression Property(Expression expression, PropertyInfo property)
    {
      return new MemberExpression(expression, property);
    }

    /// <summary>
    /// Maps a getter MethodInfo back to its PropertyInfo. It scans the declaring type's public and
    /// non-public properties, static or instance as the accessor is, and keeps the first whose
    /// getter, non-public included, equals it. A setter or plain method finds no match and throws
    /// ArgumentException.
    /// </summary>
    public static MemberExpression Property(Expression expression, MethodInfo propertyAccessor)
    {
      var flags = BindingFlags.Public | BindingFlags.NonPublic | (propertyAccessor.IsStatic ? BindingFlags.Static : BindingFlags.Instance);
      var properties = propertyAccessor.DeclaringType.GetProperties(flags).
        Where(prop => prop.GetGetMethod(true) == propertyAccessor);
      var property = properties.FirstOrDefault();
      if (property == null)
        throw new ArgumentException("Invalid property accessor");
      return new MemberExpression(expression, property);
    }

    public static MemberExpression Property(Expression expression, string propertyName)
    {
      return new MemberExpression(expression, null);
    }

    public static ParameterExpression Parameter(Type type, string name)
    {
      return new ParameterExpression(name);
    }

    /// <summary>
    /// The sequence is copied into a new list before wrapping, so later changes to the source do
    /// not reach Parameters.
    /// </summary>
    public static Expression<TDelegate> Lambda<TDelegate>(Expression body, IEnumerable<ParameterExpression> parameters)
    {
      return new Expression<TDelegate>(body, parameters.ToList().AsReadOnly());
    }

    /// <summary>
    /// Array.AsReadOnly wraps the params array itself without copying it.
    /// </summary>
    public static Expression<TDelegate> Lambda<TDelegate>(Expression body, params ParameterExpression[] parameters)
    {
      return new Expression<TDelegate>(body, Array.AsReadOnly(parameters));
    }
  }
}
