using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using JetBrains.Annotations;
using JetBrains.Application.Configuration;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Avalon
{
/// <summary>
/// Hosts content that is built by a supplied factory only once the factory, a view model of type
/// TViewModel and a templated parent of type TTemplatedParent are all present and the control is
/// loaded.
/// </summary>
public class ControlTemplateBorder<TViewModel, TTemplatedParent> : ControlTemplateBorder where TViewModel : class where TTemplatedParent : UIElement
{
  [NotNull] public static readonly DependencyProperty ObjectGraphCreatorDependencyProperty =
      DependencyProperty.Register(
          "ObjectGraphCreator",
          typeof(Func<Lifetime, TViewModel, TTemplatedParent, UIElement>),
          typeof(ControlTemplateBorder<TViewModel, TTemplatedParent>),
          new PropertyMetadata(OnObjectGraphCreatorPropertyChanged)
      );
  
  [NotNull] private readonly IProperty<Func<Lifetime, TViewModel, TTemplatedParent, UIElement>> myObjectGraphCreator = new Property<Func<Lifetime, TViewModel, TTemplatedParent, UIElement>>(EternalLifetime.Instance, "ObjectGraphCreator");
  
  [NotNull] private readonly IProperty<TViewModel> myViewModel = new Property<TViewModel>(EternalLifetime.Instance, "ViewModel");
  
  [NotNull] private readonly IProperty<TTemplatedParent> myTemplatedParent = new Property<TTemplatedParent>(EternalLifetime.Instance, "TemplatedParent");
  
  public ControlTemplateBorder()
  {
    // Copies into locals so the lambdas below capture these property objects directly. All of them
    // live for the eternal lifetime, matching the control they belong to.
    var propObjectGraphCreator = myObjectGraphCreator;
    var propViewModel = myViewModel;
    var propTemplatedParent = myTemplatedParent;
    var propAllData = new Property<JetTuple<Func<Lifetime, TViewModel, TTemplatedParent, UIElement>, TViewModel, TTemplatedParent>>(EternalLifetime.Instance, "AllData");
    // AllData is recomputed whenever any of the three inputs changes. It stays null until the
    // creator, view model and templated parent are all non-null, so the creator only ever runs
    // with complete arguments.
    PropertyBinding.Create3(EternalLifetime.Instance,
      propObjectGraphCreator, propViewModel, propTemplatedParent,
      propAllData, (FCreator, model, parent) =>
      {
        // A missing input yields null rather than a partial tuple. The loaded handler then shows a
        // "Not Loaded" placeholder instead of calling the creator.
        if (FCreator == null || model == default(TViewModel) || parent == default(TTemplatedParent))
          return null;

        return JetTuple.Of(FCreator, model, parent);
      }
    );
    // Each time the control loads, the loaded lifetime runs ForEachValue. The inner lifetime ends
    // when AllData changes or the control unloads, and the bracket then clears Child. So the old
    // graph is detached before a new one is built, and a graph never outlives the data it was
    // built from.
    this.WhenLoaded(lifetime => propAllData.ForEachValue(lifetime, (lifeLoadedAndHaveData, data) =>
    {
      lifeLoadedAndHaveData.AddBracket(
        () => Child = data != null ? data.A(lifeLoadedAndHaveData, data.B, data.C) : new TextBlock(new Run("Not Loaded")),
        () => Child = null
      );
    }));
  }
  
  /// <summary>
  /// Forwards the dependency property into the reactive property, so that setting it in XAML takes
  /// part in the AllData recomputation.
  /// </summary>
  private static void OnObjectGraphCreatorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
  {
    var border = (ControlTemplateBorder<TViewModel, TTemplatedParent>)d;
    border.myObjectGraphCreator.Value = (Func<Lifetime, TViewModel, TTemplatedParent, UIElement>)args.NewValue;
  }
  
  public override void OnViewModelDependencyPropertyChanged(DependencyPropertyChangedEventArgs args)
  {
    var viewModel = myViewModel;
    if (args.NewValue == null)
    {
      viewModel.Value = null;
      return;
    }
    // A value of the wrong type becomes null after the log. The view model then counts as absent,
    // and the content falls back to the placeholder instead of throwing from a property callback.
    var value = args.NewValue as TViewModel;
    if (value == null)
    {
      var e = new InvalidOperationException(string.Format("View Model type mismatch: cannot assign {0} as a {1} view model on a {2} control.", args.NewValue.GetType().Name, typeof(TViewModel).Name, typeof(TTemplatedParent).Name));
      Logger.LogException(e);
    }
    viewModel.Value = value;
  }
  
  public override void OnTemplatedParentDependencyPropertyChanged(DependencyPropertyChangedEventArgs args)
  {
    var templatedParent = myTemplatedParent;
    if (args.NewValue == null)
    {
      templatedParent.Value = null;
      return;
    }

    // As with the view model, a parent of the wrong type is logged and stored as null, which
    // leaves the content unbuilt.
    var value = args.NewValue as TTemplatedParent;
    if (value == null)
    {
      var e = new InvalidOperationException(string.Format("{0} cannot be assigned to a {1} content control template templated parent.", args.NewValue.GetType().Name, typeof(TTemplatedParent).Name));
      Logger.LogException(e);
    }
    templatedParent.Value = value;
  }
}



[SuppressMessage("ReSharper", "PossibleNullReferenceException")]
public static class ThicknessEx
{
  /// <summary>
  /// Adds the two thicknesses side by side. For example, (1,2,3,4) plus (10,10,0,0) gives
  /// (11,12,3,4).
  /// </summary>
  public static Thickness Add(this Thickness α, Thickness β)
  {
    return new Thickness(
      α.Left + β.Left, 
      α.Top + β.Top, 
      α.Right + β.Right, 
      α.Bottom + β.Bottom
    );
  }

  /// <summary>
  /// Gives the space a thickness takes up in total. For example, Left 5, Right 7, Top 2, Bottom 3
  /// gives a size of 12 by 5.
  /// </summary>
  public static Size ToTotalSize(this Thickness @this)
  {
    return new Size(
      @this.Left + @this.Right,
      @this.Top + @this.Bottom
    );
  }
}

/// <summary>
/// An attached holder that mirrors element properties into a settings table, with one Setting per
/// persisted property.
/// </summary>
public class UISettingsPersistence : Freezable
{
  public static readonly DependencyProperty InstanceProperty =
      DependencyProperty.RegisterAttached(
          "Instance",
          typeof(UISettingsPersistence),
          typeof(UISettingsPersistence),
          new UIPropertyMetadata(OnObjectAttached)
      );

  public static readonly DependencyProperty SettingsTableProperty =
      DependencyProperty.Register(
          "SettingsTable",
          typeof(SettingsTableBase),
          typeof(UISettingsPersistence)
      );

  public SettingsTableBase SettingsTable
  {
    get { return (SettingsTableBase)GetValue(SettingsTableProperty); }
    set { SetValue(SettingsTableProperty, value); }
  }

  public static UISettingsPersistence GetInstance(DependencyObject o)
  {
    return (UISettingsPersistence)o.GetValue(InstanceProperty);
  }

  public static void SetInstance(DependencyObject o, UISettingsPersistence instance)
  {
    o.SetValue(InstanceProperty, instance);
  }

  private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myLifetime = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "UISettingsPersistence").EnsureEverTerminated_FreeThreaded("UISettingsPersistence");
  
  private ObservableCollection<Setting> mySettings = new ObservableCollection<Setting>();
  
  public ObservableCollection<Setting> Settings
  {
    get { return mySettings; }
    set { mySettings = value; }
  }

  /// <summary>
  /// Runs when an instance is attached to an element. Each setting is bound only if a settings
  /// table is already set at that moment; otherwise nothing is bound, and nothing here retries
  /// later.
  /// </summary>
  private static void OnObjectAttached(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
  {
    var instance = (UISettingsPersistence)args.NewValue;
    if (instance != null && instance.SettingsTable != null)
    {
      foreach (var setting in instance.Settings)
      {
        setting.Bind(instance, dependencyObject);
      }
    }
  }

  /// <summary>
  /// Freezable requires this factory for cloning; it returns a fresh instance with an empty
  /// settings list.
  /// </summary>
  protected override Freezable CreateInstanceCore()
  {
    return new UISettingsPersistence();
  }
}

public class Setting : DependencyObject
{
  public static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register(
          "Value",
          typeof(object),
          typeof(Setting), new PropertyMetadata(OnValueChanged)
      );
  
  private UISettingsPersistence myInstance;

  public string Id { get; set; }

  public DependencyProperty Property { get; set; }

  public IStringConverter Converter { get; set; }

  public object Value
  {
    get { return GetValue(ValueProperty); }
    set { SetValue(ValueProperty, value); }
  }

  /// <summary>
  /// For writable properties, the stored value is pushed into the element before the binding is made. The binding then
  /// reports that value back, and OnValueChanged writes it to the table, so this needs a converter,
  /// an Id and a table. Read-only properties bind one way, because the element can only supply
  /// values and never accept them.
  /// </summary>
  internal void Bind(UISettingsPersistence instance, DependencyObject dependencyObject)
  {
    myInstance = instance;
    var curValue = Converter.FromString(instance.SettingsTable.GetString(Id));
    if (!Property.ReadOnly)
      dependencyObject.SetValue(Property, curValue);
    BindingOperations.SetBinding(
        this, ValueProperty,
        new Binding
        {
          Source = dependencyObject,
          Path = new PropertyPath(Property),
          Mode = Property.ReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
          UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        }
        );
  }

  /// <summary>
  /// Writes each change back to the settings table as a string through the converter. It depends on
  /// Bind having set myInstance first.
  /// </summary>
  private static void OnValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
  {
    var setting = ((Setting)dependencyObject);
    var instance = setting.myInstance;
    instance.SettingsTable.SetString(setting.Id, setting.Converter.ToString(args.NewValue));
  }
}

#region The values converter
/// <summary>
/// Converts one value to another value.
/// </summary>
public class ValueConverter<TSource, TTarget> : IValueConverter
{
  /// <summary>
  /// Converter to be used for converting from source value to the target value.
  /// </summary>
  [NotNull]
  public readonly Func<TSource, TTarget> ConverterForth;
  /// <summary>
  /// Converter to be used for converting from target value to the source value.
  /// </summary>
  [CanBeNull]
  public readonly Func<TTarget, TSource> ConverterBack;

  /// <summary>
  /// Initializes new instance of <see cref="ValueConverter{TSource,TTarget}"/> 
  /// defined by converterForth for converting from source to target, and converterBack for converting from target to source.
  /// </summary>
  /// <param name="converterForth">Converter to be used for converting from source value to the target value.</param>
  /// <param name="converterBack">Converter to be used for converting from target value to the source value.</param>
  public ValueConverter([NotNull] Func<TSource, TTarget> converterForth, [CanBeNull] Func<TTarget, TSource> converterBack = null)
  {
    if (converterForth == null)
      throw new ArgumentNullException("converterForth");

    this.ConverterForth = converterForth;
    this.ConverterBack = converterBack;
  }

  public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
  {
    // The cast throws if the binding supplies a value that is not a TSource.
    return this.ConverterForth((TSource)value);
  }

  public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
  {
    // A one-way converter throws here, so it must not be used in a two-way binding.
    if (ConverterBack == null)
      throw new NotSupportedException("Backwards conversion unsupported.");

    return this.ConverterBack((TTarget)value);
  }
}

/// <summary>
/// Helper class used to create value converters. 
/// </summary>
public static class ValueConverter
{
  /// <summary>
  /// Creates value converter.
  /// </summary>
  /// <typeparam name="TSource">The type of the source value.</typeparam>
  /// <typeparam name="TTarget">The type of the target value.</typeparam>
  /// <param name="converter">The converter used for converting from source value to the target value.</param>
  /// <returns>The <see cref="ValueConverter{TSource,TTarget}"/>.</returns>
  [NotNull]
  public static ValueConverter<TSource, TTarget> Create<TSource, TTarget>([NotNull] Func<TSource, TTarget> converter)
  {
    return new ValueConverter<TSource, TTarget>(converter, null);
  }

  /// <summary>
  /// Creates value converter.
  /// </summary>
  /// <typeparam name="TSource">The type of the source value.</typeparam>
  /// <typeparam name="TTarget">The type of the target value.</typeparam>
  /// <param name="converterForth">The converter used for converting from the source value to the target value.</param>
  /// <param name="converterBack">The converter used for converting from the target value to the source value.</param>
  /// <returns>The <see cref="ValueConverter{TSource,TTarget}"/>.</returns>
  [NotNull]
  public static ValueConverter<TSource, TTarget> CreateTwoWay<TSource, TTarget>([NotNull] Func<TSource, TTarget> converterForth, [NotNull] Func<TTarget, TSource> converterBack)
  {
    return new ValueConverter<TSource, TTarget>(converterForth, converterBack);
  }

  /// <summary>
  /// Creates value converter working with two source values.
  /// </summary>
  /// <typeparam name="TSource0">The type of 1st source value.</typeparam>
  /// <typeparam name="TSource1">The type of 2nd source value.</typeparam>
  /// <typeparam name="TTarget">The type of the target value.</typeparam>
  /// <param name="converter">The converter used for converting from source values to the target value.</param>
  /// <returns>The multiple values converter.</returns>
  [NotNull]
  public static IMultiValueConverter Create2<TSource0, TSource1, TTarget>([NotNull] Func<TSource0, TSource1, TTarget> converter)
  {
    // Reports UnsetValue while any input is unset, which tells WPF that no value is available yet,
    // instead of casting UnsetValue to a source type. A wrong number of bindings throws.
    return new MultiValueConverter(objects =>
    {
      if (objects == null)
        throw new ArgumentNullException("objects");

      const int argumentsCount = 2;
      if (objects.Length != argumentsCount)
        throw new InvalidOperationException(string.Format("Invalid number of converter arguments. Expected {0}, actual {1}.", argumentsCount, objects.Length));

      // ReSharper disable ConvertToMethodGroup
      if (objects.Any(obj => object.Equals(obj, DependencyProperty.UnsetValue)))
        return DependencyProperty.UnsetValue;
      // ReSharper restore ConvertToMethodGroup

      return converter((TSource0)objects[0], (TSource1)objects[1]);
    });
  }

  /// <summary>
  /// Creates value converter working with three source values.
  /// </summary>
  /// <typeparam name="TSource0">The type of 1st source value.</typeparam>
  /// <typeparam name="TSource1">The type of 2nd source value.</typeparam>
  /// <typeparam name="TSource2">The type of 3rd source value.</typeparam>
  /// <typeparam name="TTarget">The type of the target value.</typeparam>
  /// <param name="converter">The converter used for converting from source values to the target value.</param>
  /// <returns>The multiple values converter.</returns>
  [NotNull]
  public static IMultiValueConverter Create3<TSource0, TSource1, TSource2, TTarget>([NotNull] Func<TSource0, TSource1, TSource2, TTarget> converter)
  {
    // Same rules as Create2, but for exactly three inputs.
    return new MultiValueConverter(objects =>
    {
      if (objects == null)
        throw new ArgumentNullException("objects");

      const int argumentsCount = 3;
      if (objects.Length != argumentsCount)
        throw new InvalidOperationException(string.Format("Invalid number of converter arguments. Expected {0}, actual {1}.", argumentsCount, objects.Length));

      // ReSharper disable ConvertToMethodGroup
      if (objects.Any(obj => object.Equals(obj, DependencyProperty.UnsetValue)))
        return DependencyProperty.UnsetValue;
      // ReSharper restore ConvertToMethodGroup

      return converter((TSource0)objects[0], (TSource1)objects[1], (TSource2)objects[2]);
    });
  }

  /// <summary>
  /// Creates value converter working with four source values.
  /// </summary>
  /// <typeparam name="TSource0">The type of 1st source value.</typeparam>
  /// <typeparam name="TSource1">The type of 2nd source value.</typeparam>
  /// <typeparam name="TSource2">The type of 3rd source value.</typeparam>
  /// <typeparam name="TSource3">The type of 4th source value.</typeparam>
  /// <typeparam name="TTarget">The type of the target value.</typeparam>
  /// <param name="converter">The converter used for converting from source values to the target value.</param>
  /// <returns>The multiple values converter.</returns>
  [NotNull]
  public static IMultiValueConverter Create4<TSource0, TSource1, TSource2, TSource3, TTarget>([NotNull] Func<TSource0, TSource1, TSource2, TSource3, TTarget> converter)
  {
    // Same rules as Create2, but for exactly four inputs.
    return new MultiValueConverter(objects =>
    {
      if (objects == null)
        throw new ArgumentNullException("objects");

      const int argumentsCount = 4;
      if (objects.Length != argumentsCount)
        throw new InvalidOperationException(string.Format("Invalid number of converter arguments. Expected {0}, actual {1}.", argumentsCount, objects.Length));

      // ReSharper disable ConvertToMethodGroup
      if (objects.Any(obj => object.Equals(obj, DependencyProperty.UnsetValue)))
        return DependencyProperty.UnsetValue;
      // ReSharper restore ConvertToMethodGroup

      return converter((TSource0)objects[0], (TSource1)objects[1], (TSource2)objects[2], (TSource3)objects[3]);
    });
  }
}
#endregion
}
