#region Using directives

using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Util;

#endregion

// ReSharper disable once CheckNamespace - Core API
namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A collection of actions that can be serialized to XML.
  /// </summary>
  public class ActionCollection : IActionCollection
  {
    /// <summary>
    /// Occurs upon an action is added to the collection. The given collection
    /// of actions is the one before adding the action.
    /// </summary>
    public event ActionsHandler ActionAdded;

    /// <summary>
    /// Occurs upon an action is removed from the colleciton. The given collection
    /// of actions is the one before removing the action.
    /// </summary>
    public event ActionsHandler ActionRemoved;

    // It affects actions serialization!
    private readonly List<IActionBase> myActions = new List<IActionBase>();
    /// <summary>
    /// Only IUpdatableAction entries are indexed by id. Other actions are reachable only by
    /// position.
    /// </summary>
    private readonly Dictionary<string, IUpdatableAction> myIdToActionMap = new Dictionary<string, IUpdatableAction>();

    /// <summary>
    /// Gets collection of actions contained in this collection.
    /// </summary>
    public IList<IActionBase> Actions
    {
      get { return myActions; }
    }

    #region Implementation of IActionCollection

    /// <summary>
    /// Gets the count of actions in the collection.
    /// </summary>
    public int Count
    {
      get
      {
        return myActions.Count;
      }
    }

    /// <summary>
    /// Gets the action at the passed position.
    /// </summary>
    [CanBeNull]
    public IActionBase this[int i]
    {
      get
      {
        // Out-of-range reads give null rather than throwing.
        return (i < 0 || i >= myActions.Count) ? null : myActions[i];
      }
      set
      {
        var oldUa = myActions[i] as IUpdatableAction;
        myActions[i] = value;
        if (oldUa != null)
          myIdToActionMap.Remove(oldUa.Id);
        var newUa = value as IUpdatableAction;
        if (newUa != null)
          myIdToActionMap[newUa.Id] = newUa;
      }
    }

    public IActionBase this[string id]
    {
      get
      {
        IUpdatableAction action;
        // An unknown id gives null. A null id makes Dictionary throw ArgumentNullException.
        if (myIdToActionMap.TryGetValue(id, out action))
          return action;
        return null;
      }
    }

    /// <summary>
    /// Gets the position of an action of the passed identifier.
    /// </summary>
    /// <param name="id">Action identifier.</param>
    /// <returns></returns>
    public int FindAction(string id)
    {
      // An unknown id resolves to null, so this returns -1.
      return FindAction(this[id]);
    }

    /// <summary>
    /// Gets the position of the passed action.
    /// </summary>
    /// <param name="action">Action to find in the collection.</param>
    /// <returns></returns>
    public int FindAction(IActionBase action)
    {
      if (action == null)
        return -1;

      return myActions.IndexOf(action);
    }

    /// <summary>
    /// Adds the passed action to the end of the collection.
    /// </summary>
    /// <param name="action"></param>
    public void AddAction(IActionBase action)
    {
      InsertAction(myActions.Count, action);
    }

    public bool InsertAction(int pos, IActionBase action)
    {
      // Duplicates are found with List.Contains. A shared group that is already present is refused
      // silently, while any other duplicate is logged. Both return false.
      if (myActions.Contains(action))
      {
        var group = action as IActionGroup;
        if (group != null && group.IsShared)
          return false;

        Logger.LogError("Collection already contains action '{0}'", action);
        return false;
      }

      // Subscribers get a snapshot taken before the insert.
      var oldActions = myActions.ToArray();
      // Positions past the end append. Example: pos 5 in a 3-item list lands at index 3. A
      // negative pos makes List.Insert throw.
      if (pos >= myActions.Count)
        myActions.Add(action);
      else
        myActions.Insert(pos, action);

      var ua = action as IUpdatableAction;
      if (ua != null)
      {
        // Ids must be unique. Dictionary.Add throws on a repeated id, and by then the action is
        // already in the list.
        myIdToActionMap.Add(ua.Id, ua);
      }

      try
      {
        // If a subscriber throws, false is returned, but the action stays in the collection.
        if (ActionAdded != null)
          ActionAdded(oldActions, action);
        return true;
      }
      catch (Exception exception)
      {
        // Actions without an id are named by ToString in the log.
        var id = action is IUpdatableAction ? ((IUpdatableAction) action).Id : action.ToString();
        Logger.LogMessage(LoggingLevel.WARN, "Error inserting action '{0}'", id);
        Logger.LogException(exception);
        return false;
      }
    }

    /// <summary>
    /// Removes the action of the passed id r from the collection
    /// and raises <see cref="ActionRemoved"/> event. If the action
    /// id is unknown, collection state is not changed.
    /// </summary>
    /// <param name="id">Action ID.</param>
    public void RemoveAction(string id)
    {
      RemoveAction(this[id]);
    }

    /// <summary>
    /// Removes the passed action from the collection and raises <see cref="ActionRemoved"/>.
    /// event. If the action is unknown, collection state is not changed.
    /// </summary>
    /// <param name="action">Action.</param>
    public void RemoveAction(IActionBase action)
    {
      // An unknown or null action leaves the collection unchanged and raises no event.
      var index = myActions.IndexOf(action);
      if (index != -1)
      {
        // Subscribers get the list as it was before removal.
        var oldActions = myActions.ToArray();
        myActions.RemoveAt(index);

        var ua = action as IUpdatableAction;
        if (ua != null)
        {
          myIdToActionMap.Remove(ua.Id);
        }

        if (ActionRemoved != null)
          ActionRemoved(oldActions, action);
      }
    }

    #endregion

    #region Implementation of IXmlSerializable

    /// <summary>
    /// Serializes current state of actions collection to XML.
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    public XmlElement WriteToXml(XmlDocument document)
    {
      var root = XmlUtil.CreateElement(document, "Actions");
      // Output order follows myActions.
      foreach (var action in myActions)
        WriteToXml(action, root);
      return root;
    }

    /// <summary>
    /// Serializes the passed action under the parent node.
    /// </summary>
    /// <param name="action">Action to serialize.</param>
    /// <param name="parent">Node to write the action to.</param>
    private static void WriteToXml(IActionBase action, XmlNode parent)
    {
      // The checks run in a fixed order. An object implementing several interfaces is written as
      // the first match: group, then action-with-group, separator, and finally executable action.
      var actionGroup = action as IActionGroup;
      if (actionGroup != null)
      {
        var actionGroupNode = parent.CreateElement("ActionGroup");
        actionGroupNode.SetAttribute("id", actionGroup.Id);
        foreach (var actionInGroup in actionGroup.Actions)
          WriteToXml(actionInGroup, actionGroupNode);
        return;
      }

      var actionWithGroup = action as IActionWithGroup;
      if (actionWithGroup != null)
      {
        var actionWithGroupElement = parent.CreateElement("ActionWithGroup");
        actionWithGroupElement.SetAttribute("id", actionWithGroup.Id);
        foreach (var actionInGroup in actionWithGroup.Actions)
          WriteToXml(actionInGroup, actionWithGroupElement);
        return;
      }

      var sep = action as Separator;
      if (sep != null)
      {
        // Separators are written with no attributes.
        parent.CreateElement("separator");
        return;
      }

      var executableAction = action as IExecutableAction;
      if (executableAction != null)
      {
        parent.CreateElement("Action").SetAttribute("id", executableAction.Id);
        return;
      }

      // Any other type is logged and left out of the XML.
      Logger.LogError("Unknown action type {0}", action.ToString());
    }

    #endregion

    #region Implementation of IEnumerable

    public bool Contains(IActionBase action)
    {
      return myActions.Contains(action);
    }

    #endregion
  }
}
