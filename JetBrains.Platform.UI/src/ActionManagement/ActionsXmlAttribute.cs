/*
 * Assembly-level part attribute naming an actions XML resource; AllowMultiple lets one assembly
 * carry several, each read back through XmlResourceName.
 */
using System;
using JetBrains.Application.Parts;

namespace JetBrains.ActionManagement {
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple=true)]
  public class ActionsXmlAttribute : PartAttribute {
    private readonly string myXmlResourceName;
    public ActionsXmlAttribute(string xmlResourceName) {
      myXmlResourceName = xmlResourceName;
    }
    public string XmlResourceName {
      get {
        return myXmlResourceName;
      }
    }
  }
}
