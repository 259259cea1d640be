namespace JetBrains.Application.DataContext
{
  using System;
  using JetBrains.Annotations;

  /// <summary>
  /// A rule for a value that is ambient in the application's or the current selection's context:
  /// the function answers null in other contexts, which leaves the constant to later rules.
  /// </summary>
  public class AmbientApplicationOrSelectionDataRule<TValue> : DataRule<TValue> where TValue : class
  {
    public AmbientApplicationOrSelectionDataRule([NotNull] string name, [NotNull] DataConstant<TValue> dataconstant, [NotNull] Func<IDataContext, TValue> FTryEvaluate)
      : base(name, dataconstant, FTryEvaluate)
    {
    }
  }
}
