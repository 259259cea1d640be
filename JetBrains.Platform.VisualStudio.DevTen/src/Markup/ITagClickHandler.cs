/*
 * Declares a parameterless Click callback for markup tags that returns a bool result.
 */
using JetBrains.Annotations;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace JetBrains.VsIntegration.DevTen.Markup
{
 internal interface ITagClickHandler
 {
   bool Click();
 }
}
