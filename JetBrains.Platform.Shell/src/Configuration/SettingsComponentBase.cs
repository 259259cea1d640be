/*
 * Collects the top-level children of Configuration XML documents into a map per scope, keyed by
 * element name, and feeds them to components that read settings. Init hands DeserializeXmlBag to
 * the subclass, which calls it for each document and scope it loads. LoadSettings then validates a
 * component, runs any IXmlConfigurable embedded configuration, and reads the component from the
 * map. When ShouldUpgradeSettings has set a version, upgradable components are first offered their
 * legacy elements. If none upgrades, the element under the section name is used, and when that is
 * absent the component reads null. Init must come before LoadSettings, or every component reads
 * null.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Util;

namespace JetBrains.Application.Configuration
{
  [Obsolete]
  // ReSharper disable HeuristicUnreachableCode
  public abstract class SettingsComponentBase : IComponentSettingsProvider
  {
    const string ConfigurationElementName = "Configuration";
    /// <summary>
    /// Set by ShouldUpgradeSettings; while it is null, the legacy-tag upgrade path is skipped.
    /// </summary>
    [CanBeNull]
    Version myVersionUpgradingFrom;
    /// <summary>
    /// Maps each scope to a map from element name to element; DeserializeXmlBag fills it and both
    /// lookup paths read it. A scope with no entry here makes every lookup for it fail.
    /// </summary>
    readonly Dictionary<XmlExternalizationScope, Dictionary<string, XmlElement>> myXmlSettingsBag =
      new Dictionary<XmlExternalizationScope, Dictionary<string, XmlElement>>();
    [CanBeNull]
    XmlDocument myXmlDocumentSettings;
    private readonly ProductConfigurations myProductConfigurations;

    protected SettingsComponentBase(ProductConfigurations productConfigurations)
    {
      myProductConfigurations = productConfigurations;
    }

    /// <summary>
    /// On-the-fly retrieve a setting element if we have one and apply it to the xml-externalizable.
    /// </summary>
    void ComponentReadFromXmlBag([NotNull] IXmlReadable component, XmlExternalizationScope scope, string sectionName)
    {
      if (component == null)
        throw new ArgumentNullException("component");

      // Upgrade is tried before the plain read, and a component whose upgrade reports success is
      // not read again from its current section.
      if (ComponentReadFromXmlBag_TryUpgrade(component, scope))
        return;
      if (ComponentReadFromXmlBag_TrySettingsElement(component, scope, sectionName))
        return;

      // Reached when neither path found data, including when the scope was never deserialized; the
      // component still gets exactly one read call, with null.
      component.ReadFromXml(null);
    }

    protected void ShouldUpgradeSettings(Version version)
    {
      myVersionUpgradingFrom = version;
    }

    bool ComponentReadFromXmlBag_TrySettingsElement([NotNull] IXmlReadable component, XmlExternalizationScope scope,
      string sectionName)
    {
      Dictionary<string, XmlElement> section;
      // A missing scope makes this return false, which leads to the null read in
      // ComponentReadFromXmlBag rather than a failure.
      if (!myXmlSettingsBag.TryGetValue(scope, out section))
        return false;
      if (StringUtil.IsEmpty(sectionName))
        throw new InvalidOperationException(
          string.Format("The xml-externalizable component has no element name."));
      XmlElement settingElement;
      if (!section.TryGetValue(sectionName, out settingElement))
        return false;
      if (settingElement == null)
        throw new
          InvalidOperationException(string.Format("Expected to extract a non-Null XML data value for {0}: {1}.", scope,
            StringUtil.QuoteIfNeeded(sectionName)));
      component.ReadFromXml(settingElement);
      return true;
    }

    bool ComponentReadFromXmlBag_TryUpgrade(IXmlReadable component, XmlExternalizationScope scope)
    {
      try
      {
        Version fromVersion = myVersionUpgradingFrom;
        if (fromVersion == null)
          return false;
        // Components that do not implement IXmlUpgradable go straight to the normal read.
        IXmlUpgradable upgradatble = component as IXmlUpgradable;
        if (upgradatble == null)
          return false;
        Dictionary<string, XmlElement> section;
        if (!myXmlSettingsBag.TryGetValue(scope, out section))
          return false;
        bool res = false;
        // Results are ORed: with legacy tags X and Y, where X returns false and Y returns true,
        // res ends true and the current section is not read; tags absent from the scope are
        // skipped.
        foreach (string legacyTag in upgradatble.LegacyTagNames)
        {
          XmlElement element;
          if (section.TryGetValue(legacyTag, out element))
            res |= upgradatble.UpgradeFromXml(element, fromVersion);
        }
        return res;
      }
      catch (Exception ex)
      {
        // Any exception, including one thrown partway through the tags, is logged and reported as
        // no upgrade, so the caller falls back to the current section; upgrades already applied
        // are not undone.
        Logger.LogException(string.Format("The component {0} failed to upgrade. {1}", StringUtil.QuoteIfNeeded(component.GetType().AssemblyQualifiedName), ex.Message), ex);
        return false;
      }
    }

    void DeserializeXmlBag([NotNull] XmlDocument document, XmlExternalizationScope scope)
    {
      if (document == null)
        throw new ArgumentNullException("document");

      // Only the first document passed in is kept.
      myXmlDocumentSettings = myXmlDocumentSettings ?? document;

      bool newSectionCreated = false;
      Dictionary<string, XmlElement> section;
      // Records whether this call created the scope's map, which decides how repeated names are
      // handled below.
      if (!myXmlSettingsBag.TryGetValue(scope, out section))
      {
        myXmlSettingsBag.Add(scope, section = new Dictionary<string, XmlElement>());
        newSectionCreated = true;
      }
      if (section == null)
        throw new InvalidOperationException(string.Format("A map is Null."));

      foreach (XmlElement element in document.SelectElements(string.Format("/{0}/*", ConfigurationElementName)))
      {
        // Example: for a new scope, a document with children A, B, A keeps the first A and B and
        // drops the second A, logging it only in internal mode. If the scope already existed from
        // an earlier call, each element overwrites, so a later document's A replaces the earlier
        // one and, within that document, the last A wins.
        if (newSectionCreated && section.ContainsKey(element.Name))
        {
          // A duplicate entry is completely normal for multiple versions of a setting stored in the CONFIG file.
          if (ProductConfigurationsEx.IsInternalMode(myProductConfigurations))
            Logger.LogError(string.Format("Duplicate component definition {0} in the {1} settings file. The second definition will be ignored.", StringUtil.QuoteIfNeeded(element.Name), StringUtil.QuoteIfNeeded(scope.ToString())));
        }
        else
          section[element.Name] = element;
      }
    }

    private void AssertValidComponent(
      [NotNull] object component, XmlExternalizationScope scope, string sectionName)
    {
      if (component == null)
        throw new ArgumentNullException("component");

      // Zero is only logged, so execution continues to the supported-scope check, which throws
      // unless the subclass lists zero.
      if (scope == 0)
        Logger.LogError(string.Format("Invalid component XmlExternalizationScope 0 on {0}. This is a wildcard value reserved for filtering only.", StringUtil.QuoteIfNeeded(component.GetType().AssemblyQualifiedName)));

      if (!(ValidXmlExternalizationScopes.Contains(scope)))
        throw new InvalidOperationException(
          string.Format("The component {0} has the XML Externalization Scope {1}, which is not supported by the component container {2}.", StringUtil.QuoteIfNeeded(component.GetType().AssemblyQualifiedName), StringUtil.QuoteIfNeeded(scope.ToString()),
            StringUtil.QuoteIfNeeded(GetType().AssemblyQualifiedName)));

      if (StringUtil.IsEmpty(sectionName))
        throw new InvalidOperationException(
          string.Format("The xml-externalizable component has no element name."));
    }
    /// <summary>
    /// Call this to load any component's settings from the appropriate xml-elements in the associated settings component.
    /// Call this either during the import-phase of the managing component's lifecycle, or while implementing an auto-externalizable component.
    /// </summary>
    /// <param name="component">Any auto-externalizable component that implements IXmlExternalizable</param>
    /// <param name="scope">ExternalizationScope indicator for this component</param>
    /// <param name="sectionName">Name of the block element used by this component to store the solution's.</param>
    public void LoadSettings(
      IXmlReadable component, XmlExternalizationScope scope, string sectionName)
    {
      // external API -- throw exceptions
      AssertValidComponent(component, scope, sectionName);
      // Embedded configuration runs before the settings read, so ReadFromXml sees a component
      // already configured from its resource.
      IXmlConfigurable xmlConfigurable = component as IXmlConfigurable;
      if (xmlConfigurable != null)
        XmlConfigurableHelper.InitializeComponent_XmlConfigurable(xmlConfigurable);
      ComponentReadFromXmlBag(component, scope, sectionName);
    }

    /// <summary>
    /// A helper class that implements IXmlReadable for any component that is serializable with XmlExternalizationUtil.
    /// </summary>
    class XmlExternalizableWithXmlExternalizationUtil : IXmlReadable
    {
      private readonly object myTarget;

      /// <exception cref="ArgumentNullException"><c>target == null</c>.</exception>
      public XmlExternalizableWithXmlExternalizationUtil([NotNull] object target)
      {
        if (target == null) throw new ArgumentNullException("target");
        myTarget = target;
      }

      /// <summary>
      /// Hands the found element, or null when no data exists, to XmlExternalizationUtil for the
      /// wrapped target.
      /// </summary>
      public void ReadFromXml(XmlElement element)
      {
        XmlExternalizationUtil.ReadFromXml(element, myTarget);
      }
    }

    /// <summary>
    /// Wraps target in the adapter so a plain object goes through the same validation and lookup as
    /// an IXmlReadable. The adapter implements neither IXmlUpgradable nor IXmlConfigurable, so
    /// neither extra step applies.
    /// </summary>
    public void LoadSettingsWithXmlExternalizationUtil(
      object target, XmlExternalizationScope scope, string sectionName)
    {
      SettingsComponentBase.XmlExternalizableWithXmlExternalizationUtil settingsComponent =
        new SettingsComponentBase.XmlExternalizableWithXmlExternalizationUtil(target);
      LoadSettings(settingsComponent, scope, sectionName);
    }

    public bool Init()
    {
      // The subclass decides which documents and scopes to load and calls DeserializeXmlBag for
      // each; its return value becomes Init's result, which the upgrade base checks before
      // proceeding.
      return OnLoadSettingsXmlBag(DeserializeXmlBag);
    }

    /// <summary>
    /// Implementations call the supplied action once per loaded document, passing that document's
    /// scope; a null document makes the action throw.
    /// </summary>
    protected abstract bool OnLoadSettingsXmlBag([NotNull] Action<XmlDocument, XmlExternalizationScope> funcDeserializeXmlBag);

    /// <summary>
    /// The scopes LoadSettings accepts; any other scope throws in AssertValidComponent.
    /// </summary>
    [NotNull]
    protected abstract ICollection<XmlExternalizationScope> ValidXmlExternalizationScopes { get; }
  }
  // ReSharper restore HeuristicUnreachableCode
}
