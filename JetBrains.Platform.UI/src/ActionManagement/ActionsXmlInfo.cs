/*
 * Wraps one assembly's actions XML document together with a namespace manager that binds the "pr"
 * prefix to the actions namespace, so XPath queries can use names built by Qualify, for example
 * Qualify("action") gives "pr:action".
 */
using System;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public class ActionsXmlInfo : DependentEntitiesSortUtil.Entity
  {
    public const string PREFIX = "pr";
    public readonly ActionsAssembly ActionsAssembly;
    public readonly XmlDocument XmlDocument;
    public readonly List<XmlElement> InsertElements = new List<XmlElement>();
    public readonly XmlNamespaceManager XmlNamespaceManager;
    public readonly bool IsProduct;
 
    public ActionsXmlInfo(ActionsAssembly actionsAssembly, XmlDocument xmlDocument, [Optional] IApplicationDescriptor descriptor) {
      this.ActionsAssembly = actionsAssembly;
      XmlDocument = xmlDocument;
      XmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
      XmlNamespaceManager.AddNamespace(PREFIX, "urn:shemas-jetbrains-com:actions-xml");
      // With no application descriptor every assembly counts as a product assembly; otherwise only
      // one whose name is found among the descriptor's product assemblies does.
      IsProduct = descriptor != null
        ? descriptor.AllAssembliesXml.TryGetProductAssembly(actionsAssembly.AssemblyNameInfo.Name) != null
        : true;
    }

    public static string Qualify(string elementName) {
      return PREFIX + ":" + elementName;
    }

    public override string ToString() {
      return ActionsAssembly.ToString();
    }

    public void AddExceptionData(Exception ex) {
    }
  }
}
