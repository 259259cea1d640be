/*
 * Builds the application's menu and toolbar actions from "Actions.Xml" resources embedded in the
 * assemblies of each parts catalogue, and tears them down again when that catalogue goes away. For
 * every catalogue, Init_ActionXmlsAndHandlersFromAssemblies gathers the XML resources, icon
 * classes and handler types, then registers a load step and an unload step on the catalogue's
 * lifetime. Loading parses and optionally validates each document, collects the ids it declares
 * and references, sorts the documents by those dependencies, and then creates actions, groups,
 * inserts and shortcuts through the action and shortcut managers. The myActionInfo handler table
 * exists only during one load pass, while myLoadedActions records what each document created or
 * inserted so that unloading can undo exactly that. The before- and after-load hooks wrap each
 * pass and are forwarded to either manager when it also implements IActionLoadClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.ActionManagement.Impl;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.resources;

namespace JetBrains.ActionManagement.ActionLoader
{
  [ShellComponent]
  public class ActionLoader : IActionLoadClient
  {
    /// <summary>
    /// Element names recognised in an actions XML document; PreprocessActionsXml and LoadAction
    /// dispatch on them.
    /// </summary>
    public const string ACTION_TAG_NAME = "action";
    public const string ACTION_GROUP_TAG_NAME = "action-group";
    public const string ACTION_WITH_GROUP_TAG_NAME = "action-with-group";
    public const string SEPARATOR_TAG_NAME = "separator";
    public const string ACTION_REF_TAG_NAME = "action-ref";

    /// <summary>
    /// Attribute and element names read from the XML. Unless a method calls
    /// GetStringAttributeValueNotNull, a missing attribute reads as an empty string or as the
    /// stated default.
    /// </summary>
    public const string AttrEmbed = "embed";
    public const string INSERT_TAG_NAME = "insert";
    public const string ATTR_ID = "id";
    protected const string ATTR_POSITION = "position";
    protected const string ATTR_INSERT_ANCHOR_ID = "anchor-id";
    protected const string ATTR_GROUP_ID = "group-id";

    public const string ATTR_INTERNAL = "internal";
    public const string ATTR_DESCRIPTION = "description";
    public const string ATTR_SHORTCUT = "shortcut";
    public const string ATTR_VS_SHORTCUT = "vs-shortcut";
    public const string ATTR_TEXT = "text";
    public const string ATTR_IMAGE = "image";
    public const string ATTR_TYPE = "type";
    public const string ATTR_CHECKED = "checked";
    public const string ATTR_RADIOCHECK = "radiocheck";
    public const string TYPE_CHECKBOX = "checkbox";
    public const string TYPE_COMBOBOX = "combobox";
    public const string SHORTCUT_ELEMENT = "shortcut";
    public const string VS_SHORTCUT_ELEMENT = "vs-shortcut";
    public const string ATTR_MOUSE_SHORTCUT = "mouse-shortcut";
    public const string ATTR_SCOPE = "scope";
    public const string ATTR_OVERRIDES = "overrides";
    public const string ATTR_SHOW_CONFLICT = "showConflict";

    // Readonly fields
    private readonly Lifetime myLifetime;
    private readonly IActionManagerImpl myActionManager;
    private readonly IShortcutManager myShortcutManager;
    /// <summary>
    /// Its IsInternalMode decides whether elements marked internal are loaded, and its
    /// configuration values decide whether a dangling action-ref is tolerated.
    /// </summary>
    protected readonly ProductConfigurations ProductConfigurations;
    /// <summary>
    /// Records, per assembly and resource, the actions each document created and the actions it
    /// inserted into groups, so that the unload step removes only those.
    /// </summary>
    private readonly LoadedActionsInfo myLoadedActions;

    /// <summary>
    /// The schema is read from resources at most once, on first validation, and is then shared by
    /// every document this loader validates.
    /// </summary>
    private readonly JetBrains.Util.Lazy.Lazy<XmlSchema> myActionsXmlSchema = Lazy.Of(LoadActionsXmlSchema);

    // Specialized at runtime:
    private ActionInfoCollection myActionInfo;

    public IActionManagerImpl ActionManager
    {
      [UsedImplicitly]
      get { return myActionManager; }
    }

    /// <summary>
    /// Reads the actions XSD embedded in the assembly that defines IActionManager. It throws
    /// InvalidOperationException when the resource is absent or cannot be parsed, so validation
    /// never runs against a null schema.
    /// </summary>
    [NotNull]
    public static XmlSchema LoadActionsXmlSchema()
    {
      XmlSchema result;
      const string resourceName = "Schema.Actions.xsd";
      using(var stream = typeof (IActionManager).Assembly.GetManifestResourceStream(resourceName))
      {
        if (stream == null)
          throw new InvalidOperationException("Missing Actions.Xml Schema resource stream.");

        result = XmlSchema.Read(stream, null);
        if (result == null)
          throw new InvalidOperationException("The resource stream could not load the Actions.Xml Schema.");
      }
      return result;
    }

    /// <summary>
    /// Protected so that a derived loader can pass doInitActions false, skip the assembly scan, and
    /// drive LoadActions itself. The public constructor always passes true.
    /// </summary>
    protected ActionLoader(Lifetime lifetime, IActionManagerImpl actionManager, IShortcutManager shortcutManager,
                        PartsCatalogueSet catalogSet, [Optional] IApplicationDescriptor applicationDescriptor,
                        ProductConfigurations productConfigurations, bool doInitActions)
    {
      myLifetime = lifetime;
      myActionManager = actionManager;
      myShortcutManager = shortcutManager;
      ProductConfigurations = productConfigurations;
      myLoadedActions = new LoadedActionsInfo();
      if (doInitActions)
      {
        Init_ActionXmlsAndHandlersFromAssemblies(catalogSet, applicationDescriptor);
      }
    }

    public ActionLoader(Lifetime lifetime, IActionManagerImpl actionManager, IShortcutManager shortcutManager,
      PartsCatalogueSet catalogSet, [Optional] IApplicationDescriptor applicationDescriptor,
      ProductConfigurations productConfigurations)
      : this(lifetime, actionManager, shortcutManager, catalogSet, applicationDescriptor, productConfigurations, true)
    {
      
    }

    /// <summary>
    /// Forwards the per-document hook to the action manager and then to the shortcut manager, each
    /// only if it implements IActionLoadClient. The other three hook overloads follow the same
    /// order.
    /// </summary>
    public virtual void OnBeforeLoadActions([NotNull] ActionsXmlInfo info)
    {
      var actionManagerClient = myActionManager as IActionLoadClient;
      if (actionManagerClient != null)
        actionManagerClient.OnBeforeLoadActions(info);

      var shortcutManagerClient = myShortcutManager as IActionLoadClient;
      if (shortcutManagerClient != null)
        shortcutManagerClient.OnBeforeLoadActions(info);
    }

    public virtual void OnAfterLoadActions([NotNull] ActionsXmlInfo info)
    {
      var actionManagerClient = myActionManager as IActionLoadClient;
      if (actionManagerClient != null)
        actionManagerClient.OnAfterLoadActions(info);

      var shortcutManagerClient = myShortcutManager as IActionLoadClient;
      if (shortcutManagerClient != null)
        shortcutManagerClient.OnAfterLoadActions(info);
    }

    /// <summary>
    /// Collection form of the hook, called once after all documents of a catalogue have been
    /// processed. It is reached from a finally block, so it runs even when a load throws.
    /// </summary>
    public virtual void OnAfterLoadActions(ICollection<ActionsXmlInfo> infos)
    {
      var actionManagerClient = myActionManager as IActionLoadClient;
      if (actionManagerClient != null)
        actionManagerClient.OnAfterLoadActions(infos);

      var shortcutManagerClient = myShortcutManager as IActionLoadClient;
      if (shortcutManagerClient != null)
        shortcutManagerClient.OnAfterLoadActions(infos);
    }

    public virtual void OnBeforeLoadActions(ICollection<ActionsXmlInfo> infos)
    {
      var actionManagerClient = myActionManager as IActionLoadClient;
      if (actionManagerClient != null)
        actionManagerClient.OnBeforeLoadActions(infos);

      var shortcutManagerClient = myShortcutManager as IActionLoadClient;
      if (shortcutManagerClient != null)
        shortcutManagerClient.OnBeforeLoadActions(infos);
    }

    /// <summary>
    /// Lazily yields every manifest resource that is either named "Actions.Xml" exactly or ends in
    /// ".Actions.Xml", both compared case-insensitively. For example, "Foo.Actions.xml" (length 15)
    /// has its '.' at index 15-1-11=3 and matches, while "FooActions.xml" does not. An exact match
    /// fails the length test of the second check, so no resource is yielded twice.
    /// </summary>
    [NotNull]
    public static IEnumerable<IManifestResourceDisposition> GetAssemblyActionXmls([NotNull] IMetadataAssembly metassembly)
    {
      if (metassembly == null)
        throw new ArgumentNullException("metassembly");

      const string ActionXml = @"Actions.Xml";
      const StringComparison actionXmlComparison = StringComparison.InvariantCultureIgnoreCase;

      foreach (IMetadataManifestResource resource in metassembly.GetManifestResources())
      {
        string resourceName = resource.Name;
        if (string.Equals(resourceName, ActionXml, actionXmlComparison))
          yield return resource.GetDisposition();

        int actualResourceLength = resourceName.Length;
        if (actualResourceLength > ActionXml.Length &&
            resourceName[actualResourceLength - 1 - ActionXml.Length] == '.' &&
            resourceName.EndsWith(ActionXml, actionXmlComparison))
          yield return resource.GetDisposition();
      }
    }

    /// <summary>
    /// Subscribes to the catalogue set; the callback runs for each catalogue together with that
    /// catalogue's lifetime.
    /// </summary>
    protected void Init_ActionXmlsAndHandlersFromAssemblies(PartsCatalogueSet catalogSet,
                                                            [Optional] IApplicationDescriptor applicationDescriptor)
    {
      var filterIcons = new CatalogueAttributeFilter<CompiledIconClassAttribute>();

      catalogSet.Catalogues.View(myLifetime, (lifetimeCatalog, catalog) =>
      {
        // One entry per XML resource: the assembly metadata, the resource name and the disposition
        // used later to open the stream.
        List<JetTuple<IMetadataAssembly, string, IManifestResourceDisposition>> actionxmls =
          new List<JetTuple<IMetadataAssembly, string, IManifestResourceDisposition>>();
        foreach (PartCatalogueAssembly partCatalogueAssembly in catalog.GetAssemblies())
        {
          try
          {
            // Reads assembly metadata from the file without loading it for execution. A failing
            // assembly is logged and skipped, and the remaining assemblies are still scanned.
            using(MetadataLoader loader = new MetadataLoader())
            {
              IMetadataAssembly metassembly = loader.LoadFrom(partCatalogueAssembly.Location, JetFunc<AssemblyNameInfo>.False);
              actionxmls.AddRange(GetAssemblyActionXmls(metassembly).Select(resource => JetTuple.Of(metassembly, resource.ResourceName, resource)));              
            }
          }
          catch (Exception e)
          {
            Logger.LogException(e);
          }
        }

        // Maps full type names of icon classes to their parts; LoadAction_DefaultPresentation
        // resolves image attributes through it. Dictionary.Add throws on a duplicate name, which
        // is logged, so the first class with that name wins.
        Dictionary<string, PartCatalogueType> mapIconClasses = new Dictionary<string, PartCatalogueType>();
        foreach (PartCatalogueType partCatalogueType in filterIcons.GetParts(catalog))
        {
          try
          {
            mapIconClasses.Add(partCatalogueType.FullName, partCatalogueType);
          }
          catch (Exception e)
          {
            Logger.LogException(e);
          }
        }

        // Only the assembly name and resource name pairs are kept for unloading. They are the key
        // under which myLoadedActions recorded that document's actions.
        List<Pair<AssemblyNameInfo, string>> unloadinfo = actionxmls.Select<JetTuple<IMetadataAssembly, string, IManifestResourceDisposition>, Pair<AssemblyNameInfo, string>>(tuple => Pair.Of(tuple.A.AssemblyName, tuple.B)).ToList();
        // Binds every ActionHandler-attributed part to a Type; SelectNotNull drops parts whose
        // bind result is null.
        List<Type> actionhandlers = new CatalogueAttributeFilter<ActionHandlerAttribute>().GetParts(catalog).
                                                                                          SelectNotNull(part =>Logger.Catch(()=> part.Bind())).ToList();
        // The load runs when the bracket opens and the unload runs when the catalogue's lifetime
        // ends. Nulling the captured lists after loading lets them be collected while the closure
        // stays alive for the unload side.
        lifetimeCatalog.AddBracket(
          () =>
          {
            this.Init_ActionXmlsAndHandlersFromAssemblies_Load(actionxmls, actionhandlers, applicationDescriptor, mapIconClasses);
            actionxmls = null;
            actionhandlers = null;
            mapIconClasses = null;
          },
          () => this.Init_ActionXmlsAndHandlersFromAssemblies_Unload(unloadinfo));
      });     
    }

    private void Init_ActionXmlsAndHandlersFromAssemblies_Load(List<JetTuple<IMetadataAssembly, string, IManifestResourceDisposition>> actionxmls, 
      ICollection<Type> actionhandlers,
      [Optional] IApplicationDescriptor applicationDescriptor , IDictionary<string, PartCatalogueType> mapIconClasses)
    {
      // A fresh handler table per pass. LoadAction removes ids from it as actions claim their
      // handlers, so whatever is left at the end is reported as unused.
      myActionInfo = new ActionInfoCollection(myActionManager);
      myActionInfo.OnTypesLoaded(actionhandlers);

      var allactionxmls = new List<ActionsXmlInfo>();
      foreach (var tuple in actionxmls)
      {
        try
        {
          var doc = new XmlDocument();
          // With no resolver, loading does not fetch external DTDs or entities that a document
          // refers to.
          doc.XmlResolver = null;
          using (var stream = tuple.C.CreateResourceReader())
            doc.Load(stream);

          var info = new ActionsXmlInfo(new ActionsAssembly(tuple.A.AssemblyName, tuple.B), doc, applicationDescriptor);
          // Documents from non-product assemblies are always validated, and product ones only in
          // assert mode. A schema error throws from the callback and is caught below, so that
          // whole document is skipped.
          if (!info.IsProduct || Defines.IsModeAssert)
          {
            doc.Schemas.Add(myActionsXmlSchema.Value);
            doc.Validate((sender, args) =>
            {
              if (args.Severity == XmlSeverityType.Error)
                throw new InvalidOperationException(
                    "The Actions.Xml could not be loaded because it does not conform to the file format.", args.Exception);
            });
          }

          // Collects declared ids, referenced ids and insert elements, which feed the dependency
          // sort below.
          PreprocessActionsXml(doc.DocumentElement, info);

          allactionxmls.Add(info);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }

      //Sort by dependency on 'insert'
      DependentEntitiesSortUtil.Entity badEntity;
      // Orders documents so that one whose inserts or refs point at another's ids comes after it.
      // A cycle is only logged, and loading goes on with the list as it stands.
      if (!DependentEntitiesSortUtil.Sort(allactionxmls, out badEntity))
        Logger.LogError("Cyclic dependencies between action-xml's. Failed on {0}", (badEntity as ActionsXmlInfo).ActionsAssembly.ActionsXml);

      OnBeforeLoadActions(allactionxmls);
      try
      {
        foreach (var info in allactionxmls)
        {
          LoadActions(info, mapIconClasses);
        }
      }
      finally
      {
        OnAfterLoadActions(allactionxmls);
      }

      // Ids whose handlers were loaded but never matched an executable action are only reported,
      // not treated as errors.
      foreach (var id in myActionInfo.GetUnusedActionIds())
      {
        Logger.LogMessage("Unused action handlers for action '{0}'", id);
      }

      myActionInfo = null;
    }

    /// <summary>
    /// Reverses one catalogue's load per document: first it takes inserted actions back out of
    /// their target groups, skipping groups that are no longer registered with the manager, then it
    /// removes the actions the document created, then it forgets the records.
    /// </summary>
    private void Init_ActionXmlsAndHandlersFromAssemblies_Unload(List<Pair<AssemblyNameInfo, string>> resources)
    {
      IList<InsertedActionInfo> inserted;
      IActionGroup target;
      IList<IUpdatableAction> created;
      foreach (Pair<AssemblyNameInfo, string> actionxml in resources)
      {
        inserted = myLoadedActions.GetInsertedActions(actionxml);
        foreach (InsertedActionInfo info in inserted)
        {
          target = info.ModifiedActionGroup;
          if (myActionManager.TryGetAction(target.Id) != null)
            target.RemoveAction(info.InsertedAction);
        }
        created = myLoadedActions.GetCreatedActions(actionxml);
        foreach (IUpdatableAction action in created)
          myActionManager.RemoveAction(action);
        myLoadedActions.ClearAssemblyActions(actionxml);
      }
    }

    /// <summary>
    /// Walks the whole element tree depth-first. Separators declare nothing, and an insert's
    /// group-id and anchor-id count as references only when present, because GetAttribute yields an
    /// empty string for a missing attribute.
    /// </summary>
    private static void PreprocessActionsXml(XmlElement element, ActionsXmlInfo info)
    {
      switch (element.Name)
      {
        case ACTION_TAG_NAME:
        case ACTION_GROUP_TAG_NAME:
        case ACTION_WITH_GROUP_TAG_NAME:
          info.DeclaredIds.Add(element.GetAttribute(ATTR_ID));
          break;
        case ACTION_REF_TAG_NAME:
          info.ReferencedIds.Add(element.GetAttribute(ATTR_ID));
          break;
        case INSERT_TAG_NAME:
          {
            string groupId = element.GetAttribute(ATTR_GROUP_ID);
            if (groupId != string.Empty)
              info.ReferencedIds.Add(groupId);

            string anchorId = element.GetAttribute(ATTR_INSERT_ANCHOR_ID);
            if (anchorId != string.Empty)
              info.ReferencedIds.Add(anchorId);

            info.InsertElements.Add(element);
            break;
          }
        default:
          break;
      }
      foreach (XmlNode node in element.ChildNodes)
      {
        XmlElement childElement = node as XmlElement;
        if (childElement != null)
          PreprocessActionsXml(childElement, info);
      }
    }

    #region actions.xml loading

    /// <summary>
    /// Loads the actions from the specified information.
    /// </summary>
    /// <param name="info">The action information.</param>
    protected void LoadActions([NotNull] ActionsXmlInfo info,
                               IDictionary<string, PartCatalogueType> mapIconClasses)
    {
      // Processes each top-level element on its own. Any exception is logged with the element's
      // id, or with a formatted unnamed label when there is no id, and the remaining siblings
      // still load.
      if (info == null)
        throw new ArgumentNullException("info");

      var root = info.XmlDocument.DocumentElement;
      if (root == null)
        throw new InvalidOperationException(string.Format("Missing root element."));

      OnBeforeLoadActions(info);
      try
      {
        foreach (XmlElement element in root.ChildElements())
        {
          try
          {
            if (element.Name == INSERT_TAG_NAME)
              ProcessInsert(element, info, mapIconClasses);
            else
              LoadAction(element, info, null, mapIconClasses);
          }
          catch (Exception numberedException)
          {
            var id = StringTable.ActionUnnamedXmlElementName;
            // Reading the id is itself guarded, so a failure here keeps the default label instead
            // of losing the original exception.
            Logger.Catch(() => id = element.GetAttribute(ATTR_ID).IsEmpty() ?
              string.Format(StringTable.ActionUnnamedXmlElementName, element.LocalName) :
              element.GetAttribute(ATTR_ID));

            var ex = new InvalidOperationException(
              string.Format(StringTable.ActionCantLoad, id.QuoteIfNeeded()),
              numberedException);
            ex.LogException();
          }
        }
      }
      finally
      {
        // Runs in finally so that the after-hook always pairs with the before-hook above.
        OnAfterLoadActions(info);
      }
    }

    /// <summary>
    /// Returns null for internal elements outside internal mode, and for unresolved refs in test
    /// configurations. Refs and separators are returned without being recorded as created, so
    /// unloading never removes the action a ref points to.
    /// </summary>
    [CanBeNull]
    protected IActionBase LoadAction([NotNull] XmlElement element, [NotNull] ActionsXmlInfo info,
                                     [CanBeNull] string actionGroupID, IDictionary<string, PartCatalogueType> mapIconClasses)
    {
      if (element == null)
        throw new ArgumentNullException("element");
      if (info == null)
        throw new ArgumentNullException("info");

      bool isInternal = element.GetAttribute(ATTR_INTERNAL, false);
      if (isInternal && !ProductConfigurations.IsInternalMode())
        return null;

      if (element.Name == ACTION_REF_TAG_NAME)
      {
        var actionRef = GetStringAttributeValueNotNull(element, ATTR_ID);
        var updatableAction = myActionManager.TryGetAction(actionRef) as UpdatableAction;

        if (updatableAction == null)
        {
          // A dangling action-ref is tolerated only when some product configuration value starts
          // with "Test" (case-insensitive); otherwise it throws and the caller logs it.
          var isTesting = ProductConfigurations.Configurations.Any(config => config.Value.StartsWith("Test", StringComparison.OrdinalIgnoreCase));
          if (!isTesting)
          {
            throw new InvalidOperationException(string.Format("An action reference points to an undefined action {0}.", actionRef.QuoteIfNeeded()));
          }
        }

        return updatableAction;
      }

      if (element.Name == SEPARATOR_TAG_NAME)
      {
        return new Separator();
      }

      // Every other element must carry an id; a missing one throws InvalidOperationException.
      var id = GetStringAttributeValueNotNull(element, ATTR_ID);
      var presentation = LoadAction_DefaultPresentation(id, element, info, mapIconClasses);


      IUpdatableAction result = null;

      switch (element.Name)
      {
        case ACTION_TAG_NAME:
          result = myActionManager.CreateAction(id, presentation, element.GetAttribute(ATTR_OVERRIDES), element, info);
          ((IExecutableAction)result).ShowConflict = XmlUtil.GetAttribute(element, ATTR_SHOW_CONFLICT, true);
          break;
        case ACTION_GROUP_TAG_NAME:
          {
            var shared = XmlUtil.GetAttribute(element, "shared", false);
            // A shared group that already exists is reused, and this element's children are
            // appended to it. The early return skips AddHandlers, shortcuts and the created-action
            // record, so unloading this document will not remove the shared group.
            if (shared)
            {
              result = myActionManager.TryGetAction(id) as UpdatableAction;
              if (result != null)
              {
                LoadAction_Group((IActionGroup)result, element, info, mapIconClasses);
                return result;
              }
            }

            var updatesActions = XmlUtil.GetAttribute(element, "updatesActions", false);
            var actionGroup = myActionManager.CreateActionGroup(id, presentation, shared, updatesActions,
                                                                element.GetAttribute(ATTR_OVERRIDES));
            LoadAction_Group(actionGroup, element, info, mapIconClasses);
            result = actionGroup;
            break;
          }
        case ACTION_WITH_GROUP_TAG_NAME:
          {
            var action = myActionManager.CreateActionWithGroup(id, presentation,
                                                                element.GetAttribute(ATTR_OVERRIDES));
            LoadAction_Group(action, element, info, mapIconClasses);
            result = action;
            break;
          }
        default:
          Logger.LogError("Unrecognized action definition element {0}.", element.Name.QuoteIfNeeded());
          break;
      }

      if (result != null) AddHandlers(result);

      var action1 = result as IExecutableAction;
      // Only executable actions claim handlers from the unused table and get shortcuts.
      if (action1 != null)
      {
        // Remove from "unused handlers" collection 
        myActionInfo.RemoveActionInfos(action1.Id);

        // Each scheme is wrapped separately, so a bad IDEA shortcut does not stop the VS shortcuts
        // from being registered.
        Logger.Catch(()=> RetrieveShortcuts(info, ShortcutScheme.Idea, action1, element, ATTR_SHORTCUT, SHORTCUT_ELEMENT));

        Logger.Catch(() => RetrieveShortcuts(info, ShortcutScheme.VS, action1, element, ATTR_VS_SHORTCUT, VS_SHORTCUT_ELEMENT));
      }

      // Recorded under this document's assembly and resource, the key that
      // Init_ActionXmlsAndHandlersFromAssemblies_Unload later uses.
      myLoadedActions.AddCreatedAction(info.ActionsAssembly, result);
      return result;
    }

    /// <summary>
    /// Adds actions to an existing group. The target group is resolved first, and a missing or
    /// non-group target throws to LoadActions. Children load one by one with per-child error
    /// logging, and then all successful children are inserted at one computed position.
    /// </summary>
    protected virtual void ProcessInsert([NotNull] XmlElement xmlInsert, [NotNull] ActionsXmlInfo info,
                                         IDictionary<string, PartCatalogueType> mapIconClasses)
    {
      if (xmlInsert == null)
        throw new ArgumentNullException("xmlInsert");

      if (info == null)
        throw new ArgumentNullException("info");

      if (!ProductConfigurations.IsInternalMode() && xmlInsert.GetAttribute(ATTR_INTERNAL, false))
        return;

      var groupInsertInto = ProcessInsert_GetTargetGroup(xmlInsert, info);

      var actionsToInsert = new List<IActionBase>();
      foreach (XmlElement xmlAction in xmlInsert.ChildElements())
      {
        try
        {
          var action = LoadAction(xmlAction, info, null, mapIconClasses);
          if (action != null)
          {
            // A group marked embed contributes its child actions rather than itself.
            if (action is IActionGroup && xmlAction.GetAttribute(AttrEmbed, false))
              actionsToInsert.AddRange(((IActionGroup)action).Actions);
            else
              actionsToInsert.Add(action);
          }
        }
        catch (Exception e)
        {
          var ex = new InvalidOperationException(StringTable.ActionCantInsertCantLoad, e);
          ex.LogException();
        }
      }
      {
        AnchorPosition position;
        int? anchorIndex;
        ProcessInsert_GetPositionAndAnchor(xmlInsert, info, groupInsertInto, out position, out anchorIndex);

        switch (position)
        {
        case AnchorPosition.Last:
          // Last appends at ActionCount and First inserts at 0. With a group of 4 actions and an
          // anchor at index 1, Before inserts at 1, which shifts the anchor to 2, and After
          // inserts at 2.
          groupInsertInto.InsertActions(groupInsertInto.ActionCount, actionsToInsert);
          break;
        case AnchorPosition.First:
          groupInsertInto.InsertActions(0, actionsToInsert);
          break;
        case AnchorPosition.Before:
          // Validation guarantees a non-null anchorIndex for Before and After, because it
          // otherwise switches the position to Last.
          groupInsertInto.InsertActions(anchorIndex.Value, actionsToInsert);
          break;
        case AnchorPosition.After:
          groupInsertInto.InsertActions(anchorIndex + 1 ?? anchorIndex.Value, actionsToInsert);
          break;
        }

        // Remembers which actions went into which group so the unload step can remove them.
        myLoadedActions.AddInsertedActions(info.ActionsAssembly, groupInsertInto, actionsToInsert);
      }
    }

    /// <summary>
    /// Combines the required position attribute with the optional anchor-id. Each problem is logged
    /// and resolved by changing the position or the anchor rather than by throwing.
    /// </summary>
    protected void ProcessInsert_GetPositionAndAnchor([NotNull] XmlElement xmlInsert, [NotNull] ActionsXmlInfo info,
                                                      IActionGroup groupInsertInto,
         out AnchorPosition position, out int? anchorIndex)
    {
      var position_ = ProcessInsert_ParsePosition(xmlInsert, info);
      var anchorId = xmlInsert.GetAttribute(ATTR_INSERT_ANCHOR_ID);
      if (!string.IsNullOrEmpty(anchorId))
        ProcessInsert_GetPositionAndAnchor_IndexInGroup(groupInsertInto, anchorId, xmlInsert, info, ref position_, out anchorIndex);
      else
        anchorIndex = null; // Wasn't parsed above

      ProcessInsert_GetPositionAndAnchor_ValidateAnchorAgainstPosition(groupInsertInto.Id, xmlInsert, info, ref position_, ref anchorIndex);

      position = position_;
    }

    /// <summary>
    /// Reconciles position with anchor: for First or Last a given anchor is dropped with a logged
    /// error, and for Before or After a missing anchor turns the position into Last.
    /// </summary>
    protected void ProcessInsert_GetPositionAndAnchor_ValidateAnchorAgainstPosition([NotNull] string sInsertIntoGroupId, 
      [NotNull] XmlElement xmlInsert, [NotNull] ActionsXmlInfo info, 
      ref AnchorPosition position, [CanBeNull]ref int? anchorIndex)
    {
      var oldPosition = position;
      if (position == AnchorPosition.Last || position == AnchorPosition.First)
      {
        if (anchorIndex != null)
        {
          anchorIndex = null;
          var ex = new InvalidOperationException(StringTable.ActionCantInsertConflictingAnchor);
          Logger.LogException(ex);
        }
      }
      if (position == AnchorPosition.Before || position == AnchorPosition.After)
      {
        if (anchorIndex == null)
        {
          position = AnchorPosition.Last;
          var ex = new InvalidOperationException(StringTable.ActionCantInsertMissingAnchor);
          Logger.LogException(ex);
        }
      }
    }

    /// <summary>
    /// Parses position case-insensitively, so "before" and "Before" both work. A missing attribute
    /// throws, while an unparsable value logs an error and yields Last.
    /// </summary>
    protected static AnchorPosition ProcessInsert_ParsePosition([NotNull] XmlElement xmlInsert,
                                                                [NotNull] ActionsXmlInfo info)
    {
      if (xmlInsert == null)
        throw new ArgumentNullException("xmlInsert");

      if (info == null)
        throw new ArgumentNullException("info");

      var anchorPositionString = GetStringAttributeValueNotNull(xmlInsert, ATTR_POSITION);
      AnchorPosition anchorPosition;
      try
      {
        anchorPosition = (AnchorPosition)Enum.Parse(typeof(AnchorPosition), anchorPositionString, true);
      }
      catch (Exception e)
      {
        anchorPosition = AnchorPosition.Last;
        var ex = new InvalidOperationException(StringTable.ActionCantInsertInvalidRelativePosition, e);
        Logger.LogException(ex);
      }
      return anchorPosition;
    }

    /// <summary>
    /// Throws when the group id is unknown or names a non-group action; LoadActions catches and
    /// logs it for the whole insert element.
    /// </summary>
    protected IActionGroup ProcessInsert_GetTargetGroup([NotNull] XmlElement xmlInsert, [NotNull] ActionsXmlInfo info)
    {
      var groupId = GetStringAttributeValueNotNull(xmlInsert, ATTR_GROUP_ID);
      var target = myActionManager.TryGetAction(groupId);

      if (target == null)
      {
        var ex = new InvalidOperationException(StringTable.ActionCantInsertIntoNonexistentGroup);
        throw ex;
      }

      var groupInsertInto = target as IActionGroup;
      if (groupInsertInto == null)
      {
        var ex = new InvalidOperationException(StringTable.ActionCantInsertIntoNonGroupAction);
        throw ex;
      }

      return groupInsertInto;
    }

    /// <summary>
    /// Finds the anchor's index in the target group. If the anchor cannot be resolved, or its index
    /// is negative (not in this group), the error is logged and the insert falls back to Last with
    /// no anchor.
    /// </summary>
    protected void ProcessInsert_GetPositionAndAnchor_IndexInGroup([NotNull] IActionGroup groupInsertInto,
      [NotNull] string anchorId, [NotNull] XmlElement xmlInsert, [NotNull] ActionsXmlInfo info, ref AnchorPosition position,
      out int? anchorIndex)
    {
      IUpdatableAction target;
      try
      {
        target = myActionManager.GetUpdatableAction(anchorId);
      }
      catch (Exception e)
      {
        position = AnchorPosition.Last; anchorIndex = null;
        var ex = new InvalidOperationException(StringTable.ActionCantInsertInvalidAnchor, e);
        Logger.LogException(ex);
        return;
      }

      anchorIndex = myActionManager.GetActionIndex(groupInsertInto, target);
      if (anchorIndex < 0 && anchorIndex != null)
      {
        var ex = new InvalidOperationException(StringTable.ActionCantInsertAnchorNotInGroup);
        Logger.LogException(ex);
        position = AnchorPosition.Last;
        anchorIndex = null;
      }
    }

    /// <summary>
    /// Chooses the presentation class from the type attribute, falling back to the plain class for
    /// an empty or unknown type, which is logged. It then fills in text, description, image and,
    /// for checkboxes, the check flags.
    /// </summary>
    private static ActionPresentation LoadAction_DefaultPresentation(string actionId, [NotNull] XmlElement element, [NotNull] ActionsXmlInfo info, 
      IDictionary<string, PartCatalogueType> mapIconClasses)
    {
      var type = element.GetAttribute(ATTR_TYPE);
      ActionPresentation result;
      if (string.IsNullOrEmpty(type))
        result = new ActionPresentation();
      else
      {
        switch (type)
        {
          case TYPE_CHECKBOX:
            result = new CheckedActionPresentation();
            break;
          case TYPE_COMBOBOX:
            result = new ComboBoxActionPresentation();
            break;
          default:
            Logger.LogError("Unknown action type '{0}'", type);
            result = new ActionPresentation();
            break;
        }
      }

      result.Text = element.GetAttribute(ATTR_TEXT);
      result.Description = element.GetAttribute(ATTR_DESCRIPTION);
      var imageID = element.GetAttribute(ATTR_IMAGE);
      // An image of "." means the icon class has the action's own id as its full name. For
      // example, action id "A.B" looks up the icon class "A.B".
      if (imageID == ".")
        imageID = actionId;
      if (!string.IsNullOrEmpty(imageID))
      {
        var partCatalogueType = mapIconClasses.TryGetValue(imageID);
        // An unresolved image is logged, and the action is still created, only without an image.
        if (partCatalogueType == null)
        {
          var ex = new InvalidOperationException(
            string.Format(
              "Unresolved action image {0}. Could not find an image identifier class with such a type name. Should be a fully qualified name of a class with {1} attribute.",
              imageID.QuoteIfNeeded(), typeof(CompiledIconClassAttribute).Name));
          Logger.LogException(ex);
        }

        IconId iconId = null;
        if (partCatalogueType != null)
          iconId = CompiledIconClassAttribute.TryGetCompiledIconClassId(partCatalogueType, OnError.LogAssertion(Logger.Interface));

        if (iconId != null)
          result.SetImage(iconId);
      }

      if (type == TYPE_CHECKBOX)
      {
        ((CheckedActionPresentation)result).RadioCheck = element.GetAttribute(ATTR_RADIOCHECK, false);
        ((CheckedActionPresentation)result).Checked = element.GetAttribute(ATTR_CHECKED, false);
      }

      return result;
    }

    /// <summary>
    /// An empty or missing scope means global.
    /// </summary>
    private static ShortcutScope GetScopeFromString(string s)
    {
      if (string.IsNullOrEmpty(s))
        return ShortcutScope.Global;
      return StringEx.ToEnum<ShortcutScope>(s, false);
    }

    /// <summary>
    /// Registers the attribute shortcut and every nested shortcut element for one scheme. The
    /// mouse-shortcut attribute is read in both calls, so a mouse shortcut is added under the IDEA
    /// scheme and again under the VS scheme. A nested element's scope overrides the element-level
    /// scope.
    /// </summary>
    private void RetrieveShortcuts(ActionsXmlInfo info, ShortcutScheme scheme, IExecutableAction action, XmlElement element, string shortcutAttribute, string shortcutElement)
    {
      var scope = GetScopeFromString(element.GetAttribute(ATTR_SCOPE));

      var shortcut = element.GetAttribute(shortcutAttribute);
      if (!string.IsNullOrEmpty(shortcut))
      {
        myShortcutManager.AddShortcut(scheme, action, scope, ShortcutUtil.ParseKeyboardShortcut(shortcut));
      }
      var mouseShortcutAttribute = element.GetAttribute(ATTR_MOUSE_SHORTCUT);
      if (!string.IsNullOrEmpty(mouseShortcutAttribute))
      {
        myShortcutManager.AddShortcut(scheme, action, scope, MouseClickShortcut.Parse(mouseShortcutAttribute));
      }
      foreach (XmlElement shortcutItem in element.SelectNodes(ActionsXmlInfo.Qualify(shortcutElement), info.XmlNamespaceManager))
      {
        var sScope = shortcutItem.GetAttribute(ATTR_SCOPE);
        ShortcutScope itemScope = string.IsNullOrEmpty(sScope) ? scope : GetScopeFromString(sScope);

        // Only nested-element parse errors are caught here. A bad attribute shortcut escapes to
        // the caller's Logger.Catch and ends this scheme's registration.
        try
        {
          ActionShortcut parsedShortcut = ShortcutUtil.ParseKeyboardShortcut(shortcutItem.InnerText);
          myShortcutManager.AddShortcut(scheme, action, itemScope, parsedShortcut);
        }
        catch (KeyboardParseException e)
        {
          Logger.LogException(string.Format("Action: {0}", action.Id), e);
        }
      }
    }

    /// <summary>
    /// Loads each child element into the group in document order. Children that return null are
    /// skipped, embed groups are merged through EmbedActionGroup, and each failure is logged
    /// without stopping the rest.
    /// </summary>
    private void LoadAction_Group([NotNull] IActionGroup actionGroup, [NotNull] XmlElement element, [NotNull] ActionsXmlInfo info, IDictionary<string, PartCatalogueType> mapIconClasses)
    {
      foreach (XmlElement actionElement in element.ChildElements())
      {
        try
        {
          var action = LoadAction(actionElement, info, actionGroup.Id, mapIconClasses);
          if (action != null)
          {
            if (action is IActionGroup &&
                XmlUtil.GetAttribute(actionElement, AttrEmbed, false))
              myActionManager.EmbedActionGroup((IActionGroup)action, actionGroup);
            else
              actionGroup.AddAction(action);
          }
        }
        catch (Exception e)
        {
          InvalidOperationException ex =
            new InvalidOperationException("Failed to load the product action from ActionsXml.", e);
          ex.LogException();
        }
      }
    }

    /// <summary>
    /// Attaches every handler registered for the action's id. Each handler is tied to the loader's
    /// lifetime rather than the catalogue's.
    /// </summary>
    private void AddHandlers(IUpdatableAction action)
    {
      ICollection<ActionInfo> collection;
      if (action is IExecutableAction)
        collection = myActionInfo.GetActionInfos(action.Id);
      else
        collection = myActionInfo.GetActionInfosSafe(action.Id);

      foreach (ActionInfo actionInfo in collection)
        action.AddHandler(myLifetime, actionInfo.Handler);
    }

    #endregion

    #region Helper methods

    /// <summary>
    /// Unlike XmlElement.GetAttribute, this distinguishes a missing attribute, which throws
    /// InvalidOperationException, from an empty one, which returns an empty string.
    /// </summary>
    [NotNull]
    protected static string GetStringAttributeValueNotNull([NotNull] XmlElement element, [NotNull] string attrId)
    {
      if (element == null)
        throw new ArgumentNullException("element");

      if (attrId == null)
        throw new ArgumentNullException("attrId");

      XmlAttribute attribute = element.Attributes[attrId];
      if (attribute == null)
      {
        var ex = new InvalidOperationException("Missing required XML attribute.");
        throw ex;
      }
      return attribute.Value;
    }

    /// <summary>
    /// Insert positions: First and Last ignore any anchor, while Before and After need one.
    /// </summary>
    protected enum AnchorPosition
    {
      First,
      Last,
      Before,
      After
    }

    #endregion
  }
}
