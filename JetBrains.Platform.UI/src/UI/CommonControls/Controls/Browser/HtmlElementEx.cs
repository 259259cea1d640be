using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.CommonControls.Browser;
using JetBrains.DataFlow;
using JetBrains.Reflection;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.CommonControls.Controls.Browser
{
  /// <summary>
  /// Helpers that reach the DOM element under a WinForms HtmlElement through its COM object.
  /// </summary>
  public static class HtmlElementEx
  {
    [NotNull]
    public static IDisposable AttachEventsDeferred(
      [NotNull] HtmlViewControl html, [NotNull] string sHtmlElementId, [NotNull] Action<HtmlElement> FOnEvent,
      [NotNull] string sEventName)
    {
      if (html == null) throw new ArgumentNullException("html");
      if (sHtmlElementId == null) throw new ArgumentNullException("sHtmlElementId");
      if (FOnEvent == null) throw new ArgumentNullException("FOnEvent");
      if (sEventName == null) throw new ArgumentNullException("sEventName");

      // Shared by the queued action and the returned disposable; disposing before the dispatcher
      // runs stops the attach, but a handler already attached stays attached.
      var bIsCanceled = false;

      // Attaching waits for a later dispatcher turn because the element may not exist in the
      // document yet.
      JetDispatcher.CurrentDispatcher.BeginInvoke(string.Format("AttachEventsDeferred({0})", sHtmlElementId.QuoteIfNeeded()), () =>
      {
        // When the control is disposing or the document or body is not there yet, the action
        // returns quietly and is never retried.
        if (bIsCanceled || html.Disposing)
          return;
        // Note: DocumentCompleted is raised prematurely. http://connect.microsoft.com/VisualStudio/feedback/ViewFeedback.aspx?FeedbackID=156241
        if (html.Document == null || html.Document.Body == null)
          return;

        var tag = html.Document.GetElementById(sHtmlElementId);
        // This throws inside the dispatched action, not to the caller of AttachEventsDeferred.
        if (tag == null)
          throw new InvalidOperationException(string.Format("The element {0} could not be found.", sHtmlElementId.QuoteIfNeeded()));

        // The handler passes the looked-up element rather than the event sender.
        tag.AttachEventHandler(sEventName, (sender, args) => FOnEvent(tag));
      });

      return Disposable.CreateAction(() => bIsCanceled = true);
    }

    public static HtmlElement CreateCheckbox([NotNull] HtmlDocument htmlDoc, [NotNull] IProperty<bool> propIsChecked, [NotNull] string label)
    {
      if (htmlDoc == null) throw new ArgumentNullException("htmlDoc");
      if (propIsChecked == null) throw new ArgumentNullException("propIsChecked");
      if (label == null) throw new ArgumentNullException("label");

      var htmlCheck = htmlDoc.CreateElement("input");
      htmlCheck.SetAttribute("type", "checkbox");

      // The box starts checked only when the property is true at creation.
      if (propIsChecked.Value)
        htmlCheck.GetComObject().SetDynamicProperty("checked", "checked");
      // A fresh GUID gives each checkbox a distinct id for the label's htmlFor.
      htmlCheck.Id = Guid.NewGuid().ToString();

      // Note: Mnemonics: Wrap hint chars into <u> tags that we show with Alt.
      for (var iUnderscore = label.IndexOf('_'); iUnderscore >= 0 && iUnderscore < label.Length - 1; iUnderscore = label.IndexOf('_'))
        label = label.Substring(0, iUnderscore) + "<u>" + label[iUnderscore + 1] + "</u>" +
                label.Substring(iUnderscore + 2);
      // After the loop, "_Show" reads "<u>S</u>how"; a trailing '_' is left as it is. The label
      // becomes InnerHtml, so any markup in it is rendered.
      var htmlLabel = htmlDoc.CreateElement("label");
      htmlLabel.InnerHtml = label;
      htmlLabel.SetAttribute("htmlFor", htmlCheck.Id);

      htmlCheck.Click += (s, e) =>
      {
        // Only clicks update the property; later changes of the property do not update the box.
        propIsChecked.Value = htmlCheck.GetAttribute<bool>("checked");
      };

      // The span holds the checkbox, then its label; the caller must insert it into the document.
      var htmlParent = htmlDoc.CreateElement("span");
      htmlParent.AppendChild(htmlCheck);
      htmlParent.AppendChild(htmlLabel);
      return htmlParent;
    }

    /// <remarks>
    /// Avoids casting troubles.
    /// </remarks>
    public static T GetAttribute<T>([NotNull] this HtmlElement htmlElement, [NotNull] string name)
    {
      if (htmlElement == null) throw new ArgumentNullException("htmlElement");
      if (name == null) throw new ArgumentNullException("name");

      // Interface IHTMLDOMNode::getAttribute(
      // IN strAttributeName AS BSTR,
      // IN lFlags AS LONG DEFAULT 0/*case sensitive*/,
      // OUT pvarAttributeValue AS VARIANT). // VT_EMPTY if attribute not found

      var result = htmlElement.GetComObject().InvokeDynamicMethod("getAttribute", name, 0);
      // Hint: Null reference exception here - most likely wrong type on .NET 4.0
      return (T) Convert.ChangeType(result, typeof (T));
    }

    /// <returns>The IHTMLElement of the DOM.</returns>
    public static object GetComObject([NotNull] this HtmlElement htmlElement)
    {
      // Note: There is also an internal list of HtmlElements to avoid duplicates.
      return htmlElement.GetDynamicProperty("NativeHtmlElement", null);
    }

    // Interface IHTMLDOMNode::setAttribute(
    // IN strAttributeName AS BSTR,
    // IN varAttributeValue AS VARIANT,
    // IN lFlags AS LONG DEFAULT 0/*case sensitive|force string*/).

    public static void SetAttribute([NotNull] this HtmlElement htmlElement, [NotNull] string name, [NotNull] object value)
    {
      if (htmlElement == null) throw new ArgumentNullException("htmlElement");
      if (name == null) throw new ArgumentNullException("name");
      if (value == null) throw new ArgumentNullException("value");

      // Goes to the DOM node's setAttribute with flags 0; a null value is rejected before it
      // reaches COM.
      htmlElement.GetComObject().InvokeDynamicMethod("setAttribute", name, value, 0);
    }
  }
}
