/*
 * Packages the TemplateBorder wiring into a DataTemplate subclass, so a delegate-built template
 * can be created with one constructor call.
 */
using JetBrains.Annotations;
using System;
using System.Windows;

namespace JetBrains.UI.Avalon
{
  public class DataTemplateDelegate : DataTemplate
  {
    public DataTemplateDelegate([NotNull] Func<UIElement> funcObjectGraphCreator)
    {
      if (funcObjectGraphCreator == null) throw new ArgumentNullException("funcObjectGraphCreator");
      
      var templateBorder = new FrameworkElementFactory(typeof(TemplateBorder));
      templateBorder.SetValue(TemplateBorder.ObjectGraphCreatorProperty, funcObjectGraphCreator);

      // The visual tree is fixed at construction; the delegate is stored in the factory and
      // invoked only through the border.
      this.VisualTree = templateBorder;
    }
  }
}
