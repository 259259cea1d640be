using System.Windows;
using System.Windows.Data;

namespace JetBrains.UI.Avalon.TreeListView
{
  internal class DataBinder : FrameworkElement
  {
    /// <summary>
    /// Evaluate a binding in the given source object's DataContext.
    /// </summary>
    public static object Eval(object source, string propertyPath)
    {
      Binding binding = new Binding(propertyPath);
      return Eval(source, binding);
    }

    public static T Eval<T>(object source, Binding binding)
    {
      object result = Eval(source, binding);
      // A null result or one of the wrong type yields default(T) instead of throwing.
      if (!(result is T))
        return default(T);
      return (T) result;
    }

    /// <summary>
    /// Evaluate a binding in the given source object's DataContext.
    /// </summary>
    public static object Eval(object source, Binding binding)
    {
      // A throwaway element hosts the binding so any property path resolves against the source
      // through WPF's own binding engine; the value is read synchronously after binding.
      DataBinder evaluator = new DataBinder();
      evaluator.DataContext = source;
      BindingOperations.SetBinding(evaluator, EvaluatorProperty, binding);
      return evaluator.GetValue(EvaluatorProperty);
    }

    static readonly DependencyProperty EvaluatorProperty =
      DependencyProperty.Register("Evaluator", typeof(object), typeof(DataBinder));
  }
}
