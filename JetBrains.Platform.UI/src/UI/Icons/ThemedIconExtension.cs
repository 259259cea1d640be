/*
 * Lets XAML set an image property from a compiled icon class type and keep it in step with the
 * current icon theme. ProvideValue turns the type into an icon id and checks the target. The
 * private overload then attaches the icon manager through a resource reference, binds an attached
 * LiveImageSource property to that manager's live image source for the id, and returns a self
 * binding to that property's Value. ApplyTo runs the same chain from code. Failures are logged and
 * yield a placeholder image, except that null arguments to the private overload and ApplyTo throw.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Reflection;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.Util;

namespace JetBrains.UI.Icons
{
  public class ThemedIconExtension : MarkupExtension
  {
    /// <summary>
    /// Records, per element, which dependency property already holds a themed icon; null until one
    /// is applied.
    /// </summary>
    public static readonly DependencyProperty ThemedIconExtensionAppliedProperty =
      DependencyProperty.RegisterAttached( "ThemedIconExtensionApplied", typeof(DependencyProperty), typeof(ThemedIconExtension),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None));


    public Type TypeofIcon { get; set; }

    public ThemedIconExtension()
    {
    }

    /// <summary>
    /// Lets XAML pass the icon class as a positional argument.
    /// </summary>
    public ThemedIconExtension(Type typeofIcon)
    {
      TypeofIcon = typeofIcon;
    }

    public override object ProvideValue([CanBeNull] IServiceProvider serviceProvider)
    {
      if (TypeofIcon == null)
      {
        Logger.LogException(new InvalidOperationException("Cannot provide an Image Source extension value for the icon image because the TypeofIcon value has not been specified."));
        // Returning a placeholder lets XAML loading continue instead of throwing.
        return IconPlaceholder.IconPlaceholderAvalon;
      }

      CompiledIconId iconId = CompiledIconClassAttribute.TryGetCompiledIconClassId( TypeofIcon, OnError.LogException );
      // A type that yields no compiled icon id also gets the placeholder.
      if( iconId == null )
        return IconPlaceholder.IconPlaceholderAvalon;

      // Each lookup degrades to null, so a missing service provider ends in the error branch
      // below.
      var pvt = serviceProvider != null ? serviceProvider.GetService( typeof(IProvideValueTarget) ) as IProvideValueTarget : null;
      var elemTarget = pvt != null ? pvt.TargetObject as FrameworkElement : null;
      var propTarget = pvt != null ? pvt.TargetProperty as DependencyProperty : null;

      // Inside templates WPF passes its shared placeholder target; returning the extension itself
      // makes WPF evaluate it again for each real element.
      if (pvt != null && pvt.TargetObject != null && pvt.TargetObject.GetType().FullName == "System.Windows.SharedDp")
        return this;

      // Targets that are not FrameworkElements, or properties that are not dependency properties,
      // also end here.
      if (pvt == null || elemTarget == null || propTarget == null)
      {
        var ex = new InvalidOperationException("Cannot provide an Image Source extension value in this context because the target object information is not available. This Markup Extension is intended for use from XAML. In code, you have better ways of rendering an icon, such as presenting an IconID with its default DataTemplate (e.g. with ContentPresenter), or taking an ImageSource from IThemedIconManager.");
        Logger.LogException(ex);
        return IconPlaceholder.IconPlaceholderAvalon;
      }

      return ProvideValue( iconId, elemTarget, propTarget, serviceProvider );
    }

    /// <summary>
    /// Provides a Binding instance that tracks the live image source of the icon.
    /// </summary>
    [NotNull]
    private static object ProvideValue([NotNull] IconId iconid, [NotNull] FrameworkElement elemTarget, [NotNull] DependencyProperty propTarget, [CanBeNull] IServiceProvider serviceProvider)
    {
      if (iconid == null)
        throw new ArgumentNullException( "iconid" );
      if (elemTarget == null)
        throw new ArgumentNullException( "elemTarget" );
      if (propTarget == null)
        throw new ArgumentNullException( "propTarget" );

      // The binding below uses one attached property per element, so a themed icon on a second
      // property of the same element would overwrite the first; the same property may take a new icon.
      var thicmanOverride = (DependencyProperty) elemTarget.GetValue(ThemedIconExtensionAppliedProperty);
      // Reapplying to the same property passes and rebinds it.
      if (thicmanOverride != null && thicmanOverride != propTarget)
      {
        var ex = new InvalidOperationException( string.Format( "The {1} Markup Extension can only be applied to at most one property of an object. Cannot apply to {0} and {2} properties of {3} at the same time.",
          thicmanOverride.Name.QuoteIfNeeded(), "ThemedIconExtension", propTarget.Name.QuoteIfNeeded(), elemTarget.GetType().Name.QuoteIfNeeded() ) );
        Logger.LogException( ex );
        return IconPlaceholder.IconPlaceholderAvalon;
      }
      elemTarget.SetValue(ThemedIconExtensionAppliedProperty, propTarget);

      // A resource reference means the manager is looked up through resources from the element,
      // and the binding below follows if that resource changes.
      elemTarget.SetResourceReference(ThemedIconViewImage.ThemedIconsManagerProperty, ThemedIconManagerResourceKey.Key);

      const string RelativeSourceXPath = "(0).(1)[(2)].(3)";//ThemedIconViewImage.ThemedIconsManagerProperty, IThemedIconManager.Icons, ThemedIconManagerIcons+this [IconId], ThemedIconLoader.LiveImageSource
      var pathMemberThicman = ReflectionExtensions.GetInstanceMember<IThemedIconManager, ThemedIconManagerIcons>(thicman => thicman.Icons);
      var pathMemberIconLoader = ReflectionExtensions.GetInstanceMember<ThemedIconLoader, IProperty<ImageSource>>(loader => loader.LiveImageSource);
      var phRsPath = new PropertyPath(RelativeSourceXPath, ThemedIconViewImage.ThemedIconsManagerProperty, pathMemberThicman, iconid, pathMemberIconLoader);
      // LiveImageSourceProperty on the element thus holds the loader's live property, the
      // IProperty<ImageSource> itself rather than an image.
      elemTarget.SetBinding(ThemedIconViewImage.LiveImageSourceProperty, new Binding { RelativeSource = RelativeSource.Self, Path = phRsPath });

      const string SelfXPath = "(0).(1)";//ThemedIconViewImage.LiveImageSource, IProperty<ImageSource>.Value
      var pathMemberLiveImageSourceProperty = ReflectionExtensions.GetInstanceMember<IProperty<ImageSource>, ImageSource>(prop => prop.Value);
      var phSelfPath = new PropertyPath(SelfXPath, ThemedIconViewImage.LiveImageSourceProperty, pathMemberLiveImageSourceProperty);
      // The target property reads Value of that stored property; with a real service provider this
      // returns what Binding.ProvideValue makes for the target, otherwise the binding itself.
      return new Binding { RelativeSource = RelativeSource.Self, Path = phSelfPath }.ProvideValue(serviceProvider);
    }

    /// <summary>
    /// Applies <paramref name="iconid"/> to the specific element's property.
    /// </summary>
    public static void ApplyTo([NotNull] FrameworkElement elemTarget, [NotNull] DependencyProperty propTarget, [NotNull] IconId iconid, [CanBeNull] IServiceProvider serviceProvider)
    {
      if (iconid == null)
        throw new ArgumentNullException("iconid");
      if (elemTarget == null)
        throw new ArgumentNullException("elemTarget");
      if (propTarget == null)
        throw new ArgumentNullException("propTarget");

      // Sets the binding directly, for use from code where no markup service provider exists; the
      // at-most-one-property rule still applies.
      // Without a service provider the binding comes back as is, and is set as a binding.
      object value = ProvideValue(iconid, elemTarget, propTarget, serviceProvider);
      // A binding goes through SetBinding; anything else, such as the placeholder returned when
      // another property already has a themed icon, is set as a plain value.
      var binding = value as BindingBase;
      if (binding != null)
        elemTarget.SetBinding(propTarget, binding);
      else
        elemTarget.SetValue(propTarget, value);
    }
  }
}
