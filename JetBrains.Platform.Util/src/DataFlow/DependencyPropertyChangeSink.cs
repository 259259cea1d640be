using System;
using System.Windows;
using System.Windows.Data;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <SUMMARY>
  /// Allows binding DependencyProperies to DataFlow.
  /// </SUMMARY>

  public class DependencyPropertyChangeSink<TValue> : DependencyObject
  {
    /// <SUMMARY>
    /// Dependency Property Field presenting the value of the source DependencyProperty
    /// </SUMMARY>
    public static readonly DependencyProperty ValueProperty
      = DependencyProperty.Register("Value", typeof(TValue), typeof(DependencyPropertyChangeSink<TValue>), new PropertyMetadata(OnValueChanged_Static));

    // Private Field
    private readonly IProperty<TValue> myProperty;

    /// <SUMMARY>
    /// Creates a new binding from a DependencyProperty to a DataFlow Property
    /// </SUMMARY>
    /// <PARAM NAME="lifetime">The lifetime of the binding</PARAM>
    /// <PARAM NAME="owner">The owner of the source DependencyProperty</PARAM>
    /// <PARAM NAME="property">The source DependencyProperty</PARAM>

    public DependencyPropertyChangeSink([NotNull] Lifetime lifetime, [NotNull] DependencyObject owner, [NotNull] DependencyProperty property)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (owner == null)
        throw new ArgumentNullException("owner");
      if (property == null)
        throw new ArgumentNullException("property");
      // The DataFlow property starts at default(TValue) and is kept even when the type check
      // fails.
      myProperty = new Property<TValue>(lifetime, CreatePropertyId(owner, property), default(TValue), true);

      // When the types do not match, the sink is not bound and Property keeps its default value.
      if (CheckDependencyPropertyType(owner, property, false))
      {
        // Initialize sink value with value from DependencyProperty
        Property.Value = (TValue)owner.GetValue(property);

        // Update sink value whenever the source DependencyProperty changes
        IPropertySignalEx.Advise_NoAcknowledgement(Property.Change, lifetime, args => SetValue(ValueProperty, args.New));

        // Bind DependencyProperty to the sink's DependencyProperty
        BindingOperations.SetBinding(this, ValueProperty, new Binding { Source = owner, Path = new PropertyPath (property), Mode = property.ReadOnly ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
      }
    }

    // Public Properties

    /// <SUMMARY>
    /// Underlying DataFlow Property
    /// </SUMMARY>

    public IProperty<TValue> Property
    {
      get { return myProperty; }
    }

    /// <SUMMARY>
    /// Value of the underlying DataFlow Property
    /// </SUMMARY>

    [UsedImplicitly]
    public TValue Value
    {
      get { return (TValue)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    #region Tools

    /// <SUMMARY>
    /// Checks if a DependencyProperty and a property type match
    /// </SUMMARY>
    /// <PARAM NAME="dependencyobject">Owner of the DependencyProperty</PARAM>
    /// <PARAM NAME="dependencyproperty">DependencyProperty</PARAM>
    /// <PARAM NAME="isVarianceAllowed">True, when property types do not have to exactly match the type of the DependencyProperty, that is, when one type is somehow derived from the other</PARAM>
    /// <RETURNS>true if property types match, otherwise false. It is also false in case of a validation error.</RETURNS>
    public static Boolean CheckDependencyPropertyType([NotNull] DependencyObject dependencyobject, [NotNull] DependencyProperty dependencyproperty, Boolean isVarianceAllowed = false)
    {
      if (dependencyobject == null)
        throw new ArgumentNullException("dependencyobject");
      if (dependencyproperty == null)
        throw new ArgumentNullException("dependencyproperty");
      // Types match
      if (Equals(dependencyproperty.PropertyType, typeof(TValue)))
        return true;
      // Variance Allown and Type of Dependency Property is assignable to type of sink
      if (isVarianceAllowed && dependencyproperty.PropertyType.IsAssignableFrom(typeof(TValue)))
        return true;
      // No match -> error
      if (!Equals(dependencyproperty.PropertyType, typeof(TValue)))
      {
        Logger.Interface.LogAssertion(new InvalidOperationException(string.Format("The type of the property you're creating, “{0}”, is not equal to the type of the dependency property “{1}”, “{2}”, that you're trying to wrap on an object of type “{3}”.", typeof(TValue).AssemblyQualifiedName, dependencyproperty.Name, dependencyproperty.PropertyType.AssemblyQualifiedName, dependencyobject.GetType().AssemblyQualifiedName)), null);
        return false;
      }

      return true;
    }

    /// <SUMMARY>
    /// Creates a PropertyId{TValue} from a DependencyObject
    /// </SUMMARY>
    /// <PARAM NAME="owner">The DependencyObject to create the PropertyId for</PARAM>
    /// <PARAM NAME="property">The DependencyProperty to create the PropertyId for</PARAM>
    /// <RETURNS>PropertyId</RETURNS>
    public static PropertyId<TValue> CreatePropertyId([NotNull] DependencyObject owner, [NotNull] DependencyProperty property)
    {
      if (owner == null)
        throw new ArgumentNullException("owner");
      if (property == null)
        throw new ArgumentNullException("property");
      // The id is built from the type name and the property name, for example "Button::IsEnabled",
      // so two instances of the same type get equal ids.
      return new PropertyId<TValue>(owner.GetType().Name + "::" + property.Name);
    }

    #endregion

    #region Event Handling

    private static void OnValueChanged_Static(DependencyObject d, DependencyPropertyChangedEventArgs args)
    {
      ((DependencyPropertyChangeSink<TValue>)d).OnValueChanged(args);
    }

    private void OnValueChanged(DependencyPropertyChangedEventArgs args)
    {
      // This runs on every binding update, including the echo of a value that came from
      // Property.Change, which sets the same value again.
      Property.Value = (TValue)args.NewValue;
    }

    #endregion
  }
}
