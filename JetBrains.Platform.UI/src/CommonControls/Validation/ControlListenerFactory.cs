using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  ///   Helper class for discovering control listeners, creating composite control listeners.
  /// </summary>
  public static class ControlListenerFactory
  {
    /// <summary>
    /// Filled in the static constructor and by RegisterProvider; order decides the order listeners
    /// are created in.
    /// </summary>
    [NotNull] static readonly List<IControlListenerProvider> myProviders;

    static ControlListenerFactory()
    {
      myProviders = new List<IControlListenerProvider>();

      // Create providers.
      RegisterProvider(new BasicListener.Provider());
      // Several providers can match one control; each one that does adds its own listener.
      RegisterProvider(new CheckedListener.Provider());
      RegisterProvider(new ComboBoxListener.Provider());
    }

    /// <summary>
    ///   Registers the <see cref="IControlListenerProvider"/>.
    /// </summary>
    /// <param name="provider">The <see cref="IControlListenerProvider" />.</param>
    public static void RegisterProvider([NotNull] IControlListenerProvider provider)
    {
      // Providers registered later only affect controls whose listeners are created afterwards.
      if (provider == null) throw new ArgumentNullException("provider");

// ReSharper disable AssignNullToNotNullAttribute
      myProviders.Add(provider);
// ReSharper restore AssignNullToNotNullAttribute
    }

    /// <summary>
    ///   Creates an instance of the <see cref="IControlListener" /> based on the <paramref name="control" />.
    /// </summary>
    /// <param name="control">The <see cref="Control" />.</param>
    /// <returns>The <see cref="IControlListener"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="control" /> is <c>null</c>.</exception>
    [NotNull]
    public static IControlListener CreateControlListener([NotNull] Control control)
    {
      if (control == null) throw new ArgumentNullException("control");

      var listeners = new List<IControlListener>();
      // A control that no provider accepts gets a composite with no inner listeners, which never
      // raises ControlStateChanged.
      foreach (var provider in myProviders)
      {
        if (!provider.IsAvailable(control)) continue;
        listeners.Add(provider.CreateListener(control));
      }
      return new CompositeListener(control, listeners.ToArray());
    }
  }

  /// <summary>
  ///   Decorates <see cref="ControlListenerFactory" />'s providers.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
  public class ControlListenerProviderAttribute : Attribute
  {
  }
}
