/*
 * Marks a class as an exported shell component that finds tooltip elements; Priority is 0 unless
 * set.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.UI.Tooltips
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
  [BaseTypeRequired(typeof(IFindTooltipElementsAtCursor))]
  [MeansImplicitUse]
  public class ExportFindTooltipElementsAtCursorAttruibute : ShellComponentAttribute
  {
    public double Priority;
  }
}
