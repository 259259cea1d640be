/*
 * Wraps a property of an object, typically a WinForms control, in a data flow IProperty and keeps
 * the two in step. Each public overload resolves a PropertyInfo, from a lambda or from a name, and
 * hands it to the private Create. Create seeds the IProperty with the object's current value and
 * always pushes data flow changes into the object. When sinkEvents is set, it also listens to the
 * object's <Name>Changed event to pull the object's own changes back. Bindings are tied to the
 * given Lifetime; the obsolete overloads use EternalLifetime.Instance instead.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public static class WinFormsProperty
  {
    /// <summary>
    /// Resolves the member in the lambda body, e.g. _ =&gt; _.Checked, to its PropertyInfo. A body
    /// that is not a member access fails the MemberExpression cast with InvalidCastException. A
    /// field access yields a null PropertyInfo and so the InvalidOperationException below.
    /// </summary>
    [NotNull]
    public static IProperty<TValue> Create<TSource, TValue>(Lifetime lifetime, [NotNull] TSource source, [NotNull] Expression<Func<TSource, TValue>> propertyExpression, bool sinkEvents)
      where TSource : class
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (propertyExpression == null)
        throw new ArgumentNullException("propertyExpression");
      var propinfo = (((MemberExpression)propertyExpression.Body).Member as PropertyInfo);
      if (propinfo == null)
        throw new InvalidOperationException(string.Format("expression is not property “{0}”.", propertyExpression));
      return Create<TValue>(lifetime, source, propinfo, sinkEvents);
    }


    /// <summary>
    /// Resolves the property the same way as the lifetime overload, but binds for
    /// EternalLifetime.Instance, so no caller lifetime ends these bindings.
    /// </summary>
    [NotNull, Obsolete("Use overload with lifetime.")]
    public static IProperty<TValue> Create<TSource, TValue>([NotNull] TSource source, [NotNull] Expression<Func<TSource, TValue>> propertyExpression, bool sinkEvents)
      where TSource : class
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (propertyExpression == null)
        throw new ArgumentNullException("propertyExpression");
      var propinfo = (((MemberExpression)propertyExpression.Body).Member as PropertyInfo);
      if (propinfo == null)
        throw new InvalidOperationException(string.Format("expression is not property “{0}”.", propertyExpression));
      return Create<TValue>(EternalLifetime.Instance, source, propinfo, sinkEvents);
    }

    /// <summary>
    /// The property of <paramref name="source"/> as a data flow property that also follows the control's own
    /// changes (<c>control.Property(_ =&gt; _.Checked)</c>); it lives until disposed.
    /// </summary>
    [NotNull, Obsolete("Use overload with lifetime.")]
    public static IProperty<TValue> Property<TSource, TValue>([NotNull] this TSource source, [NotNull] Expression<Func<TSource, TValue>> propertyExpression)
      where TSource : class
    {
      // Always passes sinkEvents as true, so the source must expose a matching <Name>Changed event
      // or the call throws.
      return Create(source, propertyExpression, true);
    }

    /// <summary>
    /// The property of <paramref name="source"/> as a data flow property for the lifetime
    /// (<c>lifetime.Property(control, _ =&gt; _.Enabled, false)</c>).
    /// </summary>
    [NotNull]
    public static IProperty<TValue> Property<TSource, TValue>([NotNull] this Lifetime lifetime, [NotNull] TSource source, [NotNull] Expression<Func<TSource, TValue>> propertyExpression, bool sinkEvents)
      where TSource : class
    {
      return Create(lifetime, source, propertyExpression, sinkEvents);
    }

    /// <summary>
    /// Looks the property up by name on the runtime type of source. An unknown name throws
    /// InvalidOperationException carrying the type's assembly-qualified name.
    /// </summary>
    [NotNull, Obsolete("Use strong-typed overload with lifetime.")]
    public static IProperty<TValue> Create<TValue>([NotNull] object source, [NotNull] string propertyName, bool sinkEvents)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (propertyName == null)
        throw new ArgumentNullException("propertyName");
      var property = source.GetType().GetProperty(propertyName);
      if (property == null)
        throw new InvalidOperationException(string.Format("Could not find the property “{0}”::“{1}”.", source.GetType().AssemblyQualifiedName, propertyName));
      return Create<TValue>(EternalLifetime.Instance, source, property, sinkEvents);
    }

    private static IProperty<TValue> Create<TValue>([NotNull] Lifetime lifetime, object source, PropertyInfo propinfo, bool sinkEvents)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // The id reads like "System.Windows.Forms.CheckBox(<source.ToString()>)::Checked", combining
      // the runtime type, the object's ToString text and the property name.
      var id = new PropertyId<TValue>(string.Format("{0}({1})::{2}", source.GetType().FullName, source, propinfo.Name));
      // The initial value is read once through reflection. The cast throws InvalidCastException if
      // the property's value does not fit TValue.
      var property = new Property<TValue>(lifetime, id, (TValue)(propinfo.GetValue(source, null)));

      // The direction from data flow to the object is always bound; the reverse direction is bound
      // only on request.
      BindDataFlowToWinForms(lifetime, property, source, propinfo);

      if (sinkEvents)
        BindWinFormsToDataFlow(lifetime, property, source, propinfo);

      return property;
    }

    private static void BindDataFlowToWinForms<TValue>(Lifetime lifetime, IProperty<TValue> property, object source, PropertyInfo propinfo)
    {
      // On each change of the IProperty, the new value is written to the object only if
      // object.Equals says it differs from what the object holds now. When the change itself came
      // from the object's Changed event, the values already match, so the object is not set again
      // and the two directions do not keep feeding each other.
      property.Change.Advise_NoAcknowledgement(lifetime, () =>
      {
        var propval = property.Value;
        if (!Equals(propinfo.GetValue(source, null), propval))
          propinfo.SetValue(source, propval, null);
      });
    }

    private static void BindWinFormsToDataFlow<TValue>(Lifetime lifetime, IProperty<TValue> property, object source, PropertyInfo propinfo)
    {
      // The event name follows the WinForms pattern: property Checked pairs with event
      // CheckedChanged.
      var eventname = propinfo.Name + "Changed";
      var evt = source.GetType().GetEvent(eventname);
      if (evt == null)
        throw new InvalidOperationException(string.Format("Could not find the event “{0}”::“{1}”.", source.GetType().AssemblyQualifiedName, eventname));

      // Ignores the event arguments and re-reads the property, so the IProperty gets whatever the
      // object holds when the event fires. The event's delegate type must accept an EventHandler,
      // otherwise AddEventHandler throws.
      var handlerWinFormsPropChanged = new EventHandler((__, ___) => property.Value = (TValue)(propinfo.GetValue(source, null)));
      // Attaching and detaching the handler are registered as a bracket on the lifetime, so the
      // object stops feeding the IProperty together with the lifetime.
      lifetime.AddBracket(() => evt.AddEventHandler(source, handlerWinFormsPropChanged),
                          () => evt.RemoveEventHandler(source, handlerWinFormsPropChanged));
    }
  }
}
