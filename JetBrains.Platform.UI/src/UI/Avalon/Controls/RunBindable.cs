using System;
using System.Windows.Documents;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Avalon.Controls
{
  /// <summary>
  /// A run whose text is a property: whatever flows into <see cref="Text"/> is shown. <see cref="Run.TextProperty"/>
  /// can still be bound as on any run.
  /// </summary>
  public class RunBindable : Run
  {
    /// <summary>
    /// The text shown by the run.
    /// </summary>
    [NotNull]
    public new readonly IProperty<string> Text;

    /// <summary>
    /// Whether the run shows its text; a hidden run shows nothing and keeps its <see cref="Text"/>.
    /// </summary>
    [NotNull]
    public readonly IProperty<bool> IsVisible;

    [CanBeNull]
    private IProperty<Brush> myForeground;

    public RunBindable()
      : this("")
    {
    }

    public RunBindable([CanBeNull] string text)
      : base(text)
    {
      IsVisible = new Property<bool>("RunBindable.IsVisible", true);
      Text = new Property<string>("RunBindable.Text", text);
      Text.Change.Advise(EternalLifetime.Instance, args => base.Text = IsVisible.Value ? args.New : "");
      IsVisible.Change.Advise(EternalLifetime.Instance, args => base.Text = args.New ? Text.Value : "");
    }

    /// <summary>
    /// The foreground of the run as a property: whatever flows into it paints the run's text.
    /// </summary>
    [NotNull]
    public IProperty<Brush> GetForegroundProp()
    {
      if (myForeground == null)
      {
        myForeground = new Property<Brush>("RunBindable.Foreground", Foreground);
        myForeground.Change.Advise(EternalLifetime.Instance, args => Foreground = args.New);
      }
      return myForeground;
    }

    /// <summary>
    /// Shows the value of <paramref name="source"/> for the lifetime; returns the run.
    /// </summary>
    [NotNull]
    public RunBindable BindFrom([NotNull] Lifetime lifetime, [NotNull] IProperty<string> source)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (source == null) throw new ArgumentNullException("source");
      source.FlowInto(lifetime, Text);
      return this;
    }

    /// <summary>
    /// Shows the value of <paramref name="source"/> as <paramref name="FToString"/> presents it, for the lifetime;
    /// returns the run.
    /// </summary>
    [NotNull]
    public RunBindable BindFrom<TValue>([NotNull] IProperty<TValue> source, [NotNull] Lifetime lifetime, [NotNull] Func<TValue, string> FToString)
    {
      if (source == null) throw new ArgumentNullException("source");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (FToString == null) throw new ArgumentNullException("FToString");
      source.FlowInto(lifetime, Text, FToString);
      return this;
    }
  }
}
