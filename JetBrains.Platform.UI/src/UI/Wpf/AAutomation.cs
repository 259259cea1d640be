using System.ComponentModel;

namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// Base class for automation objects. Their values live in properties of their own that notify of changes; the
  /// class implements <see cref="INotifyPropertyChanged"/> so that bindings to it do not fall back to tracking
  /// through property descriptors.
  /// </summary>
  public abstract class AAutomation : IAutomation, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;
  }
}
