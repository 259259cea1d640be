using System;
using System.Windows;
using System.Windows.Input;
using JetBrains.Annotations;

namespace JetBrains.UI.Extensions.Commands
{
  /// <summary>
  /// Usage:
  /// 
  /// 1. WPF MVVM Command pattern - just create it in XAML!
  /// [Use a search engine to find a dozen of descriptions of that approach]
  /// <code>
  ///       &lt;DockPanel.Resources&gt;
  ///           &lt;Color x:Key="RedColor"&gt;#ffff0000&lt;/Color&gt;
  ///           &lt;Color x:Key="GreenColor"&gt;#ff00ff00&lt;/Color&gt;
  ///           &lt;Color x:Key="BlueColor"&gt;#ff0000ff&lt;/Color&gt;
  ///       &lt;/DockPanel.Resources&gt;
  ///       &lt;DockPanel DataContext="{Binding RelativeSource={RelativeSource Mode=FindAncestor,AncestorType=Window}, Path=DataContext}"&gt;
  ///           &lt;ComboBox DockPanel.Dock="Top" x:Name="ColorCombo" ItemsSource="{Binding Source={StaticResource Colors}}" SelectedIndex="0" /&gt;
  ///           &lt;Rectangle DockPanel.Dock="Left" Fill="{Binding ElementName=ColorCombo, Path=SelectedItem}" Width="100" Height="100" /&gt;
  ///           &lt;Rectangle DockPanel.Dock="Left" Width="220" Height="100"&gt;
  ///               &lt;Rectangle.Resources&gt;
  ///                   &lt;SolidColorBrush x:Key="{x:Static SystemColors.ControlBrushKey}" Color="{Binding ElementName=ColorCombo, Path=SelectedItem}" /&gt;
  ///               &lt;/Rectangle.Resources&gt;
  ///           &lt;/Rectangle&gt;
  ///           &lt;Button DockPanel.Dock="Left" Content="Button Text" Command="{Binding}" CommandParameter="Command Parameter Text" Width="100" Height="100" /&gt;
  ///       &lt;/DockPanel&gt;
  /// </code>
  /// Just for the record. :) 
  /// 
  /// 2. MVVM approach - when the target control has been defined in XAML and it is a property of your data context.
  /// 
  /// Declare a CommandReference in your XAML file.  Use CommandReference as the command's value.
  /// <code>
  ///  &lt;Window.Resources&gt;
  ///   &lt;cmd:CommandReference Command="{Binding SomeCommand}" x:Key="SomeCommandKey" /&gt;
  ///  &lt;/Window.Resources&gt;
  ///
  ///  &lt;Control Command="{StaticResource ResourceKey=SomeCommandKey}" /&gt;
  /// </code>
  /// 
  /// 3. MVVC approach - when the target control has not been defined in XAML, control property is only accessible in the code behind.
  /// 
  /// Declare a CommandReference in your code windowBehind.
  /// <code>
  ///  var ok = new CommandReference { Command = okCommand };
  ///  var cancel = new CommandReference { Command = cancelCommand };
  ///  window.InputBindings.Add(new InputBinding(ok, new KeyGesture(Key.Enter)));
  ///  window.InputBindings.Add(new InputBinding(cancel, new KeyGesture(Key.Escape)));
  /// </code>
  /// or
  /// <code>
  ///  var ok = new CommandReference();
  ///  var cancel = new CommandReference();
  ///  window.InputBindings.Add(new InputBinding(ok, new KeyGesture(Key.Enter)));
  ///  window.InputBindings.Add(new InputBinding(cancel, new KeyGesture(Key.Escape)));
  ///  ok.ExecuteRequested += OnOkCommand;
  ///  cancel.ExecuteRequested += OnCancelCommand;
  /// </code>
  /// [See http://stackoverflow.com/questions/4826631/best-approach-to-make-wpf-controls-work-with-commanding]
  /// 
  /// </summary>
  public class CommandReference : Freezable, ICommand
  {
    public static readonly DependencyProperty CommandProperty =
      DependencyProperty.Register("Command",
        typeof(ICommand), typeof(CommandReference), 
        new PropertyMetadata(OnCommandChanged));

    public CommandReference()
    {
    }

    public ICommand Command
    {
      get { return (ICommand)GetValue(CommandProperty); }
      set { SetValue(CommandProperty, value); }
    }

    #region ICommand Members

    /// <summary>
    /// Forwarding from the inner command is hooked up whenever Command changes, so handlers
    /// attached to this reference later still get forwarded notifications.
    /// </summary>
    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var commandReference = d as CommandReference;

      if (commandReference != null)
      {
        var oldCommand = e.OldValue as ICommand;

        // Detaches from the old command so a replaced command no longer raises events through this
        // reference.
        if (oldCommand != null)
          oldCommand.CanExecuteChanged -= commandReference.OnCommandCanExecutedChanged;

        var newCommand = e.NewValue as ICommand;

        if (newCommand != null)
          newCommand.CanExecuteChanged += commandReference.OnCommandCanExecutedChanged;
      }
    }

    private void OnCommandCanExecutedChanged(object sender, EventArgs args)
    {
      var handler = CanExecuteChanged;
      if (handler != null) 
        handler(sender, args);
    }

    /// <summary>
    /// <inheritdoc/> by default it attempts to use and mimic the behavior behind <see cref="Command"/> but allows to override that logic by using <see cref="CanExecuteRequested"/>.
    /// </summary>
    public bool CanExecute(object parameter)
    {
      // With neither Command nor ExecuteRequested set, nothing can run, so the command reports
      // itself disabled even if CanExecuteRequested would allow it.
      if (Command == null && ExecuteRequested == null)
      {
        return false;
      }
      // When Command is set, CanExecuteRequested is ignored. Without Command and with no
      // CanExecuteRequested handler, the result is true.
      return Command != null ? Command.CanExecute(parameter) : (CanExecuteRequested == null || CanExecuteRequested(parameter));
    }

    /// <summary>
    /// <inheritdoc/> It attempts to use and mimic the behavior behind <see cref="Command"/>, but also fires <see cref="ExecuteRequested"/>.
    /// </summary>
    public void Execute(object parameter)
    {
      // Both the inner command and ExecuteRequested run, in that order. Neither is checked against
      // CanExecute here.
      if (Command != null) {
        Command.Execute(parameter);
      }
      if (ExecuteRequested != null) {
        ExecuteRequested(parameter);
      }
    }

    #endregion

    protected override Freezable CreateInstanceCore()
    {
      // Freezable needs this override to clone the object; only a bare instance is made, and
      // property values are copied by the Freezable machinery.
      return new CommandReference();
    }

    /// <summary>
    /// See <see cref="ICommand.CanExecuteChanged"/>.
    /// </summary>
    public event EventHandler CanExecuteChanged;

    /// <summary>
    /// A worker for determining <see cref="CanExecute"/> outcome in case <see cref="Command"/> is not set. Request this in MV approach.
    /// </summary>
    public event Func<object, bool> CanExecuteRequested;

    /// <summary>
    /// A worker which is better than inheriting from command reference class and overriding Execute field.
    /// Subscribe to this event to override default event handler behavior. Request this in MVVM approach.
    /// </summary>
    public event Action<object> ExecuteRequested;
  }
}
