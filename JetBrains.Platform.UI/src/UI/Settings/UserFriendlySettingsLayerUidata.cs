using System;

using JetBrains.Annotations;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Icons;

namespace JetBrains.UI.Settings
{
  /// <summary>
  /// Анкоры для обычного UserFrendlySettingsLayer
  ///Item 1.2 Локальные/шаренные настройки
  /// </summary>
  public class UserFriendlySettingsLayerUidata : System.ComponentModel.INotifyPropertyChanged
  {
    [NotNull]
    public readonly UserFriendlySettingsLayer Model;

    public IProperty<string> DisplayName { get; private set; }

    public IProperty<string> OriginText { get; private set; }

    public bool IsDefault
    {
      get { return Model.IsDefault; }
    }

    /// <summary>
    /// Залоченный слой - слой, который был добавлен самой IDE, как только что установленный плагин с настройками, например
    /// </summary>
    public IProperty<bool> IsLocked { get; private set; }

    public double Priority
    {
      get { return Model.Priority; }
    }

    public IProperty<System.Windows.Media.ImageSource> Icon { get; private set; }

    /// <exception cref="ArgumentNullException">When <paramref name="model"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentNullException">When <paramref name="lifetime"/> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentNullException">When <paramref name="iconman"/> is <see langword="null" />.</exception>
    public UserFriendlySettingsLayerUidata(
      [NotNull] Lifetime lifetime,
      [NotNull] UserFriendlySettingsLayer model,
      UserInjectedSettingsLayers injector,
      [NotNull] IThemedIconManager iconman)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (model == null) throw new ArgumentNullException("model");
      if (iconman == null) throw new ArgumentNullException("iconman");

      Model = model;

      // A layer counts as locked when the injector does not know it as user-injected; the flag is
      // fixed at construction.
      IsLocked = new Property<bool>(lifetime, "IsLocked", !injector.IsUserInjectedLayer(model.Id));
      DisplayName = model.DisplayName;
      OriginText = new Property<string>(lifetime, "OriginText", "");
      // A null origin text from the model is shown as an empty string, so bindings never see null.
      model.OriginText.FlowInto(lifetime, OriginText, s => s ?? "");
      Icon = new Property<System.Windows.Media.ImageSource>(lifetime, "Icon");
      // Icon is only fed while the layer is locked: the model icon is used if present, otherwise
      // the lock icon. When unlocked, Icon keeps its last value.
      IsLocked.WhenTrue(
        lifetime,
        lifetimeLocked =>
        PropertyBinding.Create2<System.Windows.Media.ImageSource, System.Windows.Media.ImageSource, System.Windows.Media.ImageSource>(
          lifetimeLocked, model.Icon, iconman.GetIcon<JetBrains.UI.Resources.CommonThemedIcons.Lock>().LiveImageSource, Icon,
          (iconFromModel, iconFallback) => iconFromModel ?? iconFallback, null));
    }


    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override String ToString()
    {
      // Never returns null, so lists that call ToString on the item get an empty string for an
      // unnamed layer.
      return DisplayName.Value ?? "";
    }

    /// <summary>
    /// Change notification goes through the IProperty values; this event is never raised and
    /// subscriptions are dropped.
    /// </summary>
    event System.ComponentModel.PropertyChangedEventHandler System.ComponentModel.INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }
  }
}
