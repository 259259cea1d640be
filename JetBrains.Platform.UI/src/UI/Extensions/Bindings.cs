using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Reflection;
using JetBrains.UI.Avalon;
using JetBrains.Util;

namespace JetBrains.UI.Extensions
{
  public static class Bindings
  {
    [NotNull]
    public static Binding Create<TContainingType, TMemberValue>([NotNull] Expression<Func<TContainingType, TMemberValue>> lambdaexpression)
    {
      var thіs = new Binding();
      return thіs.Path(lambdaexpression);
    }

    /// <summary>
    /// Set <see cref="BindingBase.Path"/> of <see cref="BindingBase"/> from an expression. 
    /// Uses reflection to construct appropriate <see cref="PropertyPath"/> instance
    /// </summary>
    /// <typeparam name="TContainingType">Type which contains <paramref name="lambdaexpression"/> sub-expressions' method or property.</typeparam>
    /// <typeparam name="TMemberValue">Method or property value or lambdaexpression result.</typeparam>
    /// <param name="thіs"><see cref="Binding"/> which has its <see cref="Binding.Path"/> assigned by <paramref name="lambdaexpression"/></param>
    /// <param name="lambdaexpression">Expression chain in: Method() + "." + Property1.Property2</param>
    /// <returns>Back-pointer.</returns>
    [NotNull]
    public static Binding Path<TContainingType, TMemberValue>(
      [NotNull] this Binding thіs, [NotNull] Expression<Func<TContainingType, TMemberValue>> lambdaexpression)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lambdaexpression == null) throw new ArgumentNullException("lambdaexpression");

      // Each member in the chain becomes one indexed step in the path.
      var members = lambdaexpression.Body.GetInstanceMembersChain().ToArray();

      // A lambda that returns its own parameter, such as x => x, yields no members and has no path
      // to bind.
      if (members.IsEmpty())
      {
        throw new InvalidOperationException("There're no members in the path.");
      }

      // Builds indexed placeholders joined by dots. Three members give "(0).(1).(2)", and
      // PropertyPath resolves each index against the matching entry in members.
      var pathString = Enumerable.Range(0, members.Length).AggregateString(".", (builder, n) => builder.Append('(').Append(n).Append(')'));

      try
      {
        // A failure here is logged, not thrown; the binding keeps its previous path and is
        // switched to one-way.
        thіs.Path = new PropertyPath(pathString, members);
      }
      catch (Exception e)
      {
        InvalidOperationException invalidOperationException = new InvalidOperationException(
          "Could not construct WPF property path out of a lambda expression.", e);
        Logger.LogException(invalidOperationException);
        // One-way mode keeps a bad path from pushing target values back into the source.
        thіs.Mode = BindingMode.OneWay;  // things ain't so critical usually...
      }

      return thіs;
    }

    /// <summary>
    ///  Sets <see cref="BindingBase.Path"/> of <see cref="BindingBase"/> for a property.
    /// </summary>
    [NotNull]
    public static Binding Path([NotNull] this Binding thіs, [NotNull] DependencyProperty property)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (property == null) throw new ArgumentNullException("property");

      try
      {
        // Failures are handled as in the expression overload: logged, and the binding is set to
        // one-way.
        thіs.Path = new PropertyPath(property);
      }
      catch (Exception e)
      {
        InvalidOperationException ioe = new InvalidOperationException("Could not construct WPF property path out of a dependency property.", e);
        Logger.LogException(ioe);
        thіs.Mode = BindingMode.OneWay; // things ain't so critical usually...
      }

      return thіs;
    }

    /// <summary>
    /// Sets <see cref="BindingBase.RelativeSource"/> property of <see cref="BindingBase"/>
    /// </summary>
    [NotNull]
    public static Binding RelativeSource([NotNull] this Binding thіs, [NotNull] RelativeSource source)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (source == null) throw new ArgumentNullException("source");

      thіs.RelativeSource = source;

      return thіs;
    }

    /// <summary>
    /// Sets <see cref="BindingBase.Converter"/> property of <see cref="BindingBase"/>
    /// </summary>
    [NotNull]
    public static Binding Converter<TSource, TTarget>([NotNull] this Binding thіs, [NotNull] Func<TSource, TTarget> FConverter)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (FConverter == null) throw new ArgumentNullException("FConverter");

      // The converter wraps a one-way delegate, so only source-to-target conversion is supplied.
      thіs.Converter = ValueConverter.Create(FConverter);

      return thіs;
    }

    /// <summary>
    /// Sets <see cref="BindingBase.Converter"/> property of <see cref="BindingBase"/>
    /// </summary>
    [NotNull]
    public static Binding Converter<TSource, TTarget>([NotNull] this Binding thіs,
                                                      [NotNull] Func<TSource, TTarget> FConverterForth,
                                                      [NotNull] Func<TTarget, TSource> FConverterBack)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (FConverterForth == null) throw new ArgumentNullException("FConverterForth");
      if (FConverterBack == null) throw new ArgumentNullException("FConverterBack");

      thіs.Converter = ValueConverter.CreateTwoWay(FConverterForth, FConverterBack);

      return thіs;
    }

    /// <summary>
    /// Sets <see cref="BindingBase.Mode"/> property of <see cref="Binding"/>.
    /// </summary>
    [NotNull]
    public static Binding Mode([NotNull] this Binding thіs, BindingMode bindingMode)
    {
      // Unlike the other setters, this one does not check for null, so a null binding fails on the
      // assignment.
      thіs.Mode = bindingMode;
      return thіs;
    }

    /// <summary>
    /// Sets <see cref="BindingBase.Source"/> property of <see cref="Binding"/>.
    /// </summary>
    [NotNull]
    public static Binding Source([NotNull] this Binding thіs, object source)
    {
      thіs.Source = source;
      return thіs;
    }

    /// <summary>
    /// Sets <see cref="BindingBase.Source"/> property of <see cref="Binding"/>, and autoconfigures
    /// <see cref="BindingBase.Path"/> to <see cref="IProperty{TValue}.Value"/> accordingly. Our version of IProperty always has a path to the value propert, so
    /// the method acts properly when converting the value type to target type. 
    /// </summary>
    [NotNull]
    public static Binding IProperty<TValue>([NotNull] this Binding thіs, IProperty<TValue> propertySource)
    {
      thіs.Source = propertySource;
      // The path is always "Value" on the property object, so the converter and mode act on the
      // value itself.
      thіs.Path<IProperty<TValue>, TValue>(prop => prop.Value);
      return thіs;
    }
  }
}
