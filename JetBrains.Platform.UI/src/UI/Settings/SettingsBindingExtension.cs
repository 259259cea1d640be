/*
 * A XAML markup extension that binds a target property both ways to a string entry, keyed by Id,
 * in a settings table that UISettings finds on the target object. ProvideValue records the target
 * object and property, picks a string converter from the property type if none was given, and
 * copies the stored value (or Default) onto the target. It then attaches change handlers on both
 * sides and returns the target's current value. When the provider's table changes, the value is
 * copied to the target again; when the target changes, its value is written back under Id.
 * Conversion uses a TypeConverter that accepts strings, or a DataContractSerializer for
 * data-contract types.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.UI.Settings
{
  public class SettingsBindingExtension : MarkupExtension
  {
    /// <summary>
    /// The object UISettings.GetSettingsTable reads the table from. It is set only when the target
    /// is a DependencyObject, and every method that needs it throws while it is null.
    /// </summary>
    DependencyObject mySettingsTableProvider;

    /// <summary>
    /// Target object and property from IProvideValueTarget. The property is handled only as a
    /// DependencyProperty or a PropertyInfo; any other kind makes the get and type lookups throw.
    /// </summary>
    private Object myTarget;
    private Object myTargetProperty;

    /// <summary>
    /// Used when XAML sets Id as a named property instead of passing it to the constructor.
    /// </summary>
    [UsedImplicitly]
    public SettingsBindingExtension()
    {}

    public SettingsBindingExtension(string id)
    {
      Id = id;
    }

    [CanBeNull]
    public string Id { get; set; }

    [CanBeNull]
    public Object Default { get; set; }

    [CanBeNull]
    public IStringConverter Converter { get; set; }

    /// <summary>
    /// The converter is created before SettingsToTarget because GetSettingsValue throws without
    /// one. The first copy to the target runs before SetTargetHandler attaches, so that write does
    /// not come straight back as a settings write.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      var provideValueTarget = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
      if (provideValueTarget != null)
      {
        myTarget = provideValueTarget.TargetObject;
        myTargetProperty = provideValueTarget.TargetProperty;

        // In templates and style setters WPF supplies a shared placeholder as the target;
        // returning the extension itself defers binding until it is applied to a real object.
        if (myTarget != null && myTarget.GetType().FullName == "System.Windows.SharedDp")
          return this;
      }

      if (Converter == null)
      {
        Converter = CreateConverter(GetPropertyType());
      }

      // For any other target the provider stays null, so the SettingsToTarget call below throws
      // out of ProvideValue.
      if (myTarget is DependencyObject)
      {
        mySettingsTableProvider = myTarget as DependencyObject;
      }

      SettingsToTarget();
      SetSettingsHandler();
      SetTargetHandler();

      // After SettingsToTarget this is normally the settings value, so WPF assigning the result
      // leaves the property as just set. If that set failed and was logged, it is the property's
      // previous value.
      return GetTargetValue();
    }

    /// <summary>
    /// Fallback order: the table entry converted from string; if there is no table or reading or
    /// converting throws, a string Default converted; otherwise Default itself. That includes a
    /// string Default that failed to convert, which is then returned raw.
    /// </summary>
    private Object GetSettingsValue()
    {
      if (mySettingsTableProvider == null)
        throw new ApplicationException("Settings table provider is null");

      var settingsTable = UISettings.GetSettingsTable(mySettingsTableProvider);
      if (Converter == null)
        throw new ApplicationException("Converter is null");
      if (Id == null)
        throw new ApplicationException("Id is null");

      if (settingsTable != null)
      {
        try
        {
          return Converter.FromString(settingsTable.GetString(Id));
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }

      // A non-string Default is returned unconverted, so it reaches the target only if it already
      // fits the property type; otherwise SetTargetValue logs the failure.
      if (Default is string)
      {
        try
        {
          return Converter.FromString((Default as string));
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }

      return Default;
    }

    /// <summary>
    /// With no table nothing is written and nothing is reported; Id is checked only once a table
    /// exists. Conversion and write errors are logged, not thrown.
    /// </summary>
    private void SetSettingsValue(Object value)
    {
      if (mySettingsTableProvider == null)
        throw new ApplicationException("Settings table provider is null");
      if (Converter == null)
        throw new ApplicationException("Converter is null");

      ISettingsTable settingsTable = UISettings.GetSettingsTable(mySettingsTableProvider);
      if (settingsTable != null)
      {
        if (Id == null)
          throw new ApplicationException("Id is null");

        try
        {
          settingsTable.SetString(Id, Converter.ToString(value));
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }
      }
    }

    /// <summary>
    /// Unlike SetTargetValue, a null target throws here. A DependencyProperty on an object that is
    /// not a DependencyObject falls through to the final throw.
    /// </summary>
    private Object GetTargetValue()
    {
      if (myTarget == null)
        throw new ApplicationException("Target is null");
      if (myTargetProperty == null)
        throw new ApplicationException("Target property is null");

      if (myTargetProperty is DependencyProperty && myTarget is DependencyObject)
      {
        return (myTarget as DependencyObject).GetValue(myTargetProperty as DependencyProperty);
      }

      if (myTargetProperty is PropertyInfo)
      {
        return (myTargetProperty as PropertyInfo).GetValue(myTarget, null);
      }

      throw new ApplicationException("Can't get target object's value");
    }

    /// <summary>
    /// Everything inside the try, including an unsupported property kind, is logged rather than
    /// thrown. Only a null property escapes as an exception.
    /// </summary>
    private void SetTargetValue(Object value)
    {
      if (myTarget == null)
        return;
      if (myTargetProperty == null)
        throw new ApplicationException("Target property is null");

      try
      {
        if (myTargetProperty is DependencyProperty && myTarget is DependencyObject)
        {
          (myTarget as DependencyObject).SetValue(myTargetProperty as DependencyProperty, value);
          return;
        }

        if (myTargetProperty is PropertyInfo)
        {
          (myTargetProperty as PropertyInfo).SetValue(myTarget, value, null);
          return;
        }

        throw new ApplicationException("Can't set target object's value");
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
    }

    private void TargetToSettings()
    {
      SetSettingsValue(GetTargetValue());
    }

    private void SettingsToTarget()
    {
      SetTargetValue(GetSettingsValue());
    }

    /// <summary>
    /// Only dependency properties on DependencyObjects and CLR properties on INotifyPropertyChanged
    /// objects get a handler; any other target is bound one way, settings to target.
    /// </summary>
    private void SetTargetHandler()
    {
      if (myTarget == null)
        return;
      if (myTargetProperty == null)
        throw new ApplicationException("Target property is null");

      if (myTargetProperty is DependencyProperty && myTarget is DependencyObject)
      {
        var descriptor = DependencyPropertyDescriptor.FromProperty(
          myTargetProperty as DependencyProperty, myTarget.GetType());
        if (descriptor == null)
          return;

        // The descriptor keeps a reference to the target and to this extension while the handler is
        // attached. For elements the handler is removed on unload and attached again on load.
        EventHandler handler = delegate { TargetToSettings(); };
        descriptor.AddValueChanged(myTarget, handler);
        var element = myTarget as FrameworkElement;
        if (element != null)
        {
          // The Loaded handler removes before adding, so the handler stays registered once. That
          // holds for the first Loaded after the add above and for a Loaded with no Unloaded
          // before it.
          element.Unloaded += delegate { descriptor.RemoveValueChanged(element, handler); };
          element.Loaded += delegate
            {
              descriptor.RemoveValueChanged(element, handler);
              descriptor.AddValueChanged(element, handler);
            };
        }
        return;
      }

      if (myTargetProperty is PropertyInfo && myTarget is INotifyPropertyChanged)
      {
        var notifier = myTarget as INotifyPropertyChanged;
        // Only notifications naming this exact property write back. A null or empty PropertyName,
        // often sent for a change to all properties, matches no name and is ignored.
        notifier.PropertyChanged += delegate(object sender, PropertyChangedEventArgs args)
          {
            var info = myTargetProperty as PropertyInfo;

            if (info != null && args.PropertyName == info.Name)
            {
              TargetToSettings();
            }
          };
        return;
      }
    }

    /// <summary>
    /// This watches SettingsTableProperty on the provider, so it fires when a different table
    /// object is assigned, not when entries inside the current table change.
    /// </summary>
    private void SetSettingsHandler()
    {
      if (mySettingsTableProvider == null)
        throw new ApplicationException("Settings table provider is null");

      var descriptor = DependencyPropertyDescriptor.FromProperty(UISettings.SettingsTableProperty,
        mySettingsTableProvider.GetType());

      EventHandler handler = delegate { SettingsToTarget(); };
      descriptor.AddValueChanged(mySettingsTableProvider, handler);
      var element = mySettingsTableProvider as FrameworkElement;
      if (element != null)
      {
        // A table changed while the element was unloaded went unseen, so loading reads it again.
        element.Unloaded += delegate { descriptor.RemoveValueChanged(element, handler); };
        element.Loaded += delegate
          {
            descriptor.RemoveValueChanged(element, handler);
            descriptor.AddValueChanged(element, handler);
            SettingsToTarget();
          };
      }
    }

    private Type GetPropertyType()
    {
      if (myTargetProperty == null)
        throw new ApplicationException("Target property is null");

      if (myTargetProperty is DependencyProperty)
      {
        return (myTargetProperty as DependencyProperty).PropertyType;
      }

      if (myTargetProperty is PropertyInfo)
      {
        return (myTargetProperty as PropertyInfo).PropertyType;
      }

      throw new ApplicationException("Can't get property type");
    }

    /// <summary>
    /// A TypeConverter that reads strings wins. For example, int gets Int32Converter. A
    /// [DataContract] class without such a converter gets the XML serializer. Any other type
    /// throws, which ends ProvideValue with an exception.
    /// </summary>
    static IStringConverter CreateConverter([NotNull] Type propertyType)
    {
      if (propertyType == null)
        throw new ArgumentNullException("propertyType");

      var converter = TypeDescriptor.GetConverter(propertyType);
      if (converter != null && converter.CanConvertFrom(typeof(string)))
      {
        return new TypeConverterStringConverter(converter);
      }
      if (
        propertyType.GetCustomAttributes(typeof(DataContractAttribute), true).Any())
      {
        return new DataContractSerializerStringConverter(propertyType);
      }
      throw new ApplicationException("Can't create string converter for type " + propertyType);
    }

    /// <summary>
    /// Stores a value as the XML DataContractSerializer writes for the declared property type and
    /// reads it back from that XML.
    /// </summary>
    class DataContractSerializerStringConverter : IStringConverter
    {
      readonly DataContractSerializer mySerializer;

      public DataContractSerializerStringConverter(Type propertyType)
      {
        if (propertyType != null)
        {
          mySerializer = new DataContractSerializer(propertyType);
        }
      }

      public string ToString(object value)
      {
        var builder = new StringBuilder();
        // Disposing the writer flushes the XML into the builder, so the builder is read only after
        // the using block.
        using (var writer = XmlWriter.Create(builder))
        {
          mySerializer.WriteObject(writer, value);
        }
        return builder.ToString();
      }

      public object FromString(string value)
      {
        using (var reader = XmlReader.Create(new StringReader(value)))
        {
          return mySerializer.ReadObject(reader);
        }
      }
    }

    /// <summary>
    /// Wraps a TypeDescriptor converter. When ConvertTo returns something other than a string, the
    /// as cast yields null.
    /// </summary>
    class TypeConverterStringConverter : IStringConverter
    {
      private readonly TypeConverter myConverter;

      public TypeConverterStringConverter(TypeConverter converter)
      {
        myConverter = converter;
      }

      public string ToString(object value)
      {
        return myConverter.ConvertTo(value, typeof(string)) as string;
      }

      public object FromString(string value)
      {
        return myConverter.ConvertFrom(value);
      }
    }
  }
}
