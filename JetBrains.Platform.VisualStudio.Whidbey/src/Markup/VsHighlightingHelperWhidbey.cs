/*
 * Supplies Visual Studio with text marker types described by RegisterHighlighterAttribute entries
 * in the part catalogues, and reports colours for them. The constructor proffers this object as a
 * COM service under the provider guid for its lifetime. Through that service the shell calls
 * GetTextMarkerType. Lookup tables are filled lazily by EnsureInitialized on the first query,
 * which tracks the catalogue set and ties each marker's entries to its catalogue's lifetime. Every
 * marker type receives the same Boxed gutter mark factory holder. PublishGutterMarkFactory, called
 * by VsPublishGutterMarkFactoryWhidbey, sets and clears the value in that holder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.Application;
using JetBrains.Application.Parts;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Wpf;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.Util.dataStructures;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using Microsoft.VisualStudio.TextManager.Interop;
using EnvDTE;

namespace JetBrains.VsIntegration.Whidbey.Markup
{

  [ComVisible(true)]
  [EnvironmentComponent(Sharing.Common)]
  public class VsHighlightingHelperWhidbey : IVsTextMarkerTypeProvider, IServiceProvider
  {
    /// <summary>
    /// Fallback that GetTextMarkerType returns for guids without a registered marker, so the shell
    /// never gets null.
    /// </summary>
    private readonly VsSimpleTextMarkerTypeWhidbey myErrorMarkerType;
    /// <summary>
    /// Holds the active gutter mark factory. It is null until one is published and null again after
    /// that lifetime ends.
    /// </summary>
    private readonly Boxed<VsSimpleTextMarkerTypeWhidbey.GutterMarkFactory> myGutterMarkFactory =
      new Boxed<VsSimpleTextMarkerTypeWhidbey.GutterMarkFactory>(null);
    internal const string InvisibleMarkertype = "InvisibleMarkerType";
    /// <summary>
    /// The three maps stay null until EnsureInitialized runs. A non-null myAttributeIdToMarkerType
    /// marks initialization as done. RegisterMarkerType adds and removes entries in all three maps
    /// together.
    /// </summary>
    private Dictionary<string, Guid> myAttributeIdToGuid;
    private Dictionary<string, VsSimpleTextMarkerTypeWhidbey> myAttributeIdToMarkerType;
    private Dictionary<Guid, VsSimpleTextMarkerTypeWhidbey> myGuidToMarkerType;
    private readonly Lifetime myLifetime;
    private readonly IPartsCatalogueSet myCatalogueSet;
    private readonly JetBrains.Util.Lazy.Lazy<IVsTextManager> myTextManager;
    private readonly JetBrains.Util.Lazy.Lazy<DTE> myDte;
    private readonly IVsApplicationDescriptor myApplicationDescriptor;

    public VsHighlightingHelperWhidbey(Lifetime lifetime, IPartsCatalogueSet catalogueSet,
                                       IProfferService profferService, JetBrains.Util.Lazy.Lazy<IVsTextManager> vsTextManager,
                                       JetBrains.Util.Lazy.Lazy<DTE> dte, IVsApplicationDescriptor applicationDescriptor)
    {
      // The error marker has no colours, no effect, priority 0 and a regular font, and it shares
      // the gutter mark factory holder.
      myErrorMarkerType = new VsSimpleTextMarkerTypeWhidbey(lifetime, "Error", null, myGutterMarkFactory, null, null, EffectType.None, null, 0, FontStyle.Regular, null, null);

      myLifetime = lifetime;
      myCatalogueSet = catalogueSet;
      myTextManager = vsTextManager;
      myDte = dte;
      myApplicationDescriptor = applicationDescriptor;

      // The guid is copied to a local because ProfferService takes it by ref. Both delegates
      // capture the cookie, so the revoke call undoes this proffer when the lifetime ends.
      Guid serviceGuid = applicationDescriptor.VsMarkerTypeProviderGuid;
      uint cookie = 0;
      lifetime.AddBracket(
        delegate { profferService.ProfferService(ref serviceGuid, this, out cookie); },
        delegate { profferService.RevokeService(cookie); });
    }

    /// <summary>
    /// Maps an attribute Id to its guid, then asks the text manager for the numeric marker type id
    /// it assigned to that guid. An unregistered Id throws InvalidOperationException.
    /// </summary>
    public MARKERTYPE GetVSMarkerType(string attributeId)
    {
      EnsureInitialized();

      Guid markerTypeGuid;
      if (!myAttributeIdToGuid.TryGetValue(attributeId, out markerTypeGuid))
        throw new InvalidOperationException(string.Format("The marker type {0} has not been registered.",
          attributeId.QuoteIfNeeded()));

      int markerType;
      myTextManager.Value.GetRegisteredMarkerTypeID(ref markerTypeGuid, out markerType);
      return (MARKERTYPE) markerType;
    }

    /// <summary>
    /// Initialization happens once. After the first call the maps exist and later calls return at
    /// once, even if no catalogue supplied any marker.
    /// </summary>
    private void EnsureInitialized()
    {
      if (myAttributeIdToMarkerType != null)
        return;

      myAttributeIdToMarkerType = new Dictionary<string, VsSimpleTextMarkerTypeWhidbey>();
      myAttributeIdToGuid = new Dictionary<string, Guid>();
      myGuidToMarkerType = new Dictionary<Guid, VsSimpleTextMarkerTypeWhidbey>();

      // Each catalogue is handled with its own lifetime. RegisterMarkerType ties that catalogue's
      // map entries to this lifetime.
      myCatalogueSet.Catalogues.View(myLifetime, delegate(Lifetime catalogueLifetime, IPartsCatalogue catalogue)
        {
          foreach (
            PartCatalogueAttribute attribute in
              catalogue.GetAssemblies().SelectMany(
                assembly => assembly.GetAttributes<RegisterHighlighterAttribute>()))
          {
            // A failing attribute is logged and skipped, so the remaining attributes still
            // register.
            try
            {
              RegisterMarkerType(catalogueLifetime, attribute, null);
            }
            catch (Exception ex)
            {
              Logger.LogException(ex);
            }
          }
        });
    }

    /// <summary>
    /// Adds one marker type to all three maps for the given lifetime, then checks that the text
    /// manager knows its guid. The checks only log warnings and never undo the registration.
    /// </summary>
    private void RegisterMarkerType(Lifetime lifetime, PartCatalogueAttribute attribute, IComponentContainer containerForFactoring)
    {
      string attributeId = attribute.GetProperty<RegisterHighlighterAttribute, string>(_ => _.Id);
      // The first registration of an Id wins, and later ones are ignored. A new Id whose guid is
      // already mapped makes Add throw, and EnsureInitialized logs that exception.
      if (myAttributeIdToMarkerType.ContainsKey(attributeId))
        return;

      Guid markerGuid = attribute.GetMarkerTypeGuid(myApplicationDescriptor);
      VsHiColorSimpleMarkerType markerType = CreateMarkerFromAttribute(lifetime, attribute, containerForFactoring, myGutterMarkFactory);

      // The opening delegate adds the entries now, and the closing one removes them when the
      // lifetime ends.
      lifetime.AddBracket(
        delegate
          {
            myAttributeIdToMarkerType.Add(attributeId, markerType);
            myGuidToMarkerType.Add(markerGuid, markerType);
            myAttributeIdToGuid.Add(attributeId, markerGuid);
          },
        delegate
          {
            myAttributeIdToMarkerType.Remove(attributeId);
            myGuidToMarkerType.Remove(markerGuid);
            myAttributeIdToGuid.Remove(attributeId);
          });

      int markerTypeId;
      // The guid is copied because the call takes it by ref and could change it.
      Guid registeredGuid = markerGuid;
      // A nonzero HRESULT ends the checks with a warning, and the marker stays in the maps.
      if (myTextManager.Value.GetRegisteredMarkerTypeID(ref registeredGuid, out markerTypeId) != 0)
      {
        Logger.LogMessage(LoggingLevel.WARN, "Cannot retrieve marker type {0}", markerTypeId);
        return;
      }

      IVsTextMarkerType vsMarkerType;
      myTextManager.Value.GetMarkerTypeInterface(markerTypeId, out vsMarkerType);
      if (vsMarkerType == null)
      {
        Logger.LogMessage(LoggingLevel.WARN, "Cannot retrieve marker type {0}", markerType);
        return;
      }

      string displayName;
      vsMarkerType.GetDisplayName(out displayName);
      int priority;
      vsMarkerType.GetPriorityIndex(out priority);

      // Install writes the Id as DisplayName, so a mismatch points to stale registry data. It is
      // only logged.
      if (displayName != attributeId)
        Logger.LogMessage(LoggingLevel.WARN,
                          "Retrieved marker type {0} doesn't have matching name: expected {1}, but got {2}",
                          markerTypeId, attributeId, displayName);
    }

    /// <summary>
    /// Reads each attribute property, with a default if it is unset: null for colours and gutter
    /// type, EffectType.None, priority 0 and FontStyle.Regular. The gutter mark type is bound only
    /// when present.
    /// </summary>
    private static VsHiColorSimpleMarkerType CreateMarkerFromAttribute(Lifetime lifetime, PartCatalogueAttribute attribute, IComponentContainer containerForFactoring,
                                                                       Boxed<VsSimpleTextMarkerTypeWhidbey.GutterMarkFactory> factory)
    {
      string id = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.Id, null);
      string foregroundColor = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.ForegroundColor, null);
      string backgroundColor = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.BackgroundColor, null);
      EffectType effectType = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, EffectType>(_ => _.EffectType, EffectType.None);
      string effectColor = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.EffectColor, null);
      PartCatalogueType gutterMarkType = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, Type, PartCatalogueType>(_ => _.GutterMarkType, null);
      int priority = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, int>(_ => _.VSPriority, 0);
      FontStyle fontStyle = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, System.Drawing.FontStyle>(_ => _.FontStyle, System.Drawing.FontStyle.Regular);

      return new VsHiColorSimpleMarkerType(
        lifetime, id, gutterMarkType == null ? null : gutterMarkType.Bind(), foregroundColor, backgroundColor, effectType, effectColor, priority, fontStyle, containerForFactoring, factory);
    }

    /// <summary>
    /// The outputs start as Color.Empty and null, and any early return leaves them that way. The
    /// colours come from the DTE colorable item named by the marker's display name, not from the
    /// attribute.
    /// </summary>
    public void GetHighlighterColor([NotNull] string attributeId, out Color foregroundColor, out Color backgroundColor, out bool? isBold)
    {
      if (attributeId == null) throw new ArgumentNullException("attributeId");

      foregroundColor = Color.Empty;
      backgroundColor = Color.Empty;
      isBold = null;

      EnsureInitialized();

      // Unknown Ids throw ArgumentException here, whereas GetVSMarkerType throws
      // InvalidOperationException.
      if (!myAttributeIdToGuid.ContainsKey(attributeId))
        throw new ArgumentException(attributeId);

      Guid markerTypeGuid = myAttributeIdToGuid[attributeId];
      IVsPackageDefinedTextMarkerType vsPackageDefinedTextMarkerType;
      GetTextMarkerType(ref markerTypeGuid, out vsPackageDefinedTextMarkerType);

      IVsMergeableUIItem mergeableUIItem = vsPackageDefinedTextMarkerType as IVsMergeableUIItem;
      // Only marker types that implement IVsMergeableUIItem have a colorable item name to look up.
      if (mergeableUIItem == null)
        return;

      string colorableItemName;
      mergeableUIItem.GetDisplayName(out colorableItemName);
      ColorableItems item = VsColorUtilities.TryGetColorableItemsByName(colorableItemName, myDte.Value);
      if (item == null)
        return;

      foregroundColor = VsColorUtilities.GetColorFromColorableItem(item, VsColorTypeEnum.FOREGROUND);
      backgroundColor = VsColorUtilities.GetColorFromColorableItem(item, VsColorTypeEnum.BACKGROUND);
      isBold = item.Bold;
    }

    #region Implementation of IServiceProvider

    /// <summary>
    /// Ignores guidService and answers every service request from this object. It takes the
    /// object's IUnknown, queries it for riid and releases the temporary reference. If the object
    /// lacks the interface, the failing HRESULT from QueryInterface is returned.
    /// </summary>
    int IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
    {
      IntPtr pUnk = Marshal.GetIUnknownForObject(this);
      int result = Marshal.QueryInterface(pUnk, ref riid, out ppvObject);
      Marshal.Release(pUnk);
      return result;
    }

    #endregion

    #region Implementation of IVsTextMarkerTypeProvider

    /// <summary>
    /// Always returns 0 (S_OK). An unknown guid is logged and answered with the error marker type,
    /// so the out value is never null.
    /// </summary>
    public int GetTextMarkerType(ref Guid pguidMarker, out IVsPackageDefinedTextMarkerType ppMarkerType)
    {
      EnsureInitialized();
      VsSimpleTextMarkerTypeWhidbey knownMarkerType;
      myGuidToMarkerType.TryGetValue(pguidMarker, out knownMarkerType);
      ppMarkerType = knownMarkerType;
      if (ppMarkerType == null)
      {
        Logger.LogMessage("Requested an unknown marker type, guid {0}", pguidMarker);
        ppMarkerType = myErrorMarkerType;
      }
      return 0;
    }

    #endregion

    #region Publishing the marker type factory

    /// <summary>
    /// Only one factory can be active at a time, and publishing while one is set throws. The
    /// bracket sets the holder now and clears it when the lifetime ends, which allows a later
    /// publish.
    /// </summary>
    internal void PublishGutterMarkFactory(Lifetime lifetime, VsSimpleTextMarkerTypeWhidbey.GutterMarkFactory factory)
    {
      if (myGutterMarkFactory.Value != null)
        throw new InvalidOperationException("There is already an active gutter mark factory published.");

      lifetime.AddBracket(
        delegate { myGutterMarkFactory.Value = factory; },
        delegate { myGutterMarkFactory.Value = null; });
    }

    #endregion
  }

  /// <summary>
  /// Creates the gutter mark factory from the container and automation registry, and publishes it
  /// for this component's lifetime.
  /// </summary>
  [ShellComponent]
  public class VsPublishGutterMarkFactoryWhidbey
  {
    public VsPublishGutterMarkFactoryWhidbey([NotNull] Lifetime lifetime, [NotNull] VsHighlightingHelperWhidbey vsHighlightingHelperWhidbey,
                                       [NotNull] IComponentContainer containerForFactoring, [NotNull] IAutomationViewsRegistry automationViewsRegistry)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (vsHighlightingHelperWhidbey == null) throw new ArgumentNullException("vsHighlightingHelperWhidbey");
      if (containerForFactoring == null) throw new ArgumentNullException("containerForFactoring");
      if (automationViewsRegistry == null) throw new ArgumentNullException("automationViewsRegistry");


      vsHighlightingHelperWhidbey.PublishGutterMarkFactory(lifetime, new VsSimpleTextMarkerTypeWhidbey.GutterMarkFactory( lifetime, containerForFactoring, automationViewsRegistry));
    }
  }
}
