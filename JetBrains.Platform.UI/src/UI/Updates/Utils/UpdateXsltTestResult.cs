/*
 * Carries an XSLT text, the data it filters, the resulting XML and any exception, as settable
 * properties.
 */
using System;

namespace JetBrains.UI.Updates.Utils
{
  public class UpdateXsltTestResult
  {
    public string Xslt { get; set; }
    public string FilterableData { get; set; }
    public string Xml { get; set; }
    public Exception Exception { get; set; }
  }
}
