/*
 * Reads a settings XML document in XAML-style markup into a flat map from keys to typed values,
 * using a small state machine. Run owns the loop: it calls Step again and again, and Step hands
 * the current myState to one Step_* method, which does one unit of reading and sets the next
 * state. Generic reading walks the document element by element until it meets an element whose
 * namespace and local name mark a typed entry. The entry's key comes from a markup Key attribute,
 * and its text is gathered across nodes, parsed to the typed value and stored in Entries. Progress
 * on the current entry lives in myReadEntryValueData and a shared StringBuilder, which are cleared
 * between entries, and a location-aware reader wrapper can record where entries and
 * ResourceDictionary elements sit.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows;
using JetBrains.DataFlow;
using JetBrains.Reflection;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Application.Settings.Storage.Persistence
{
  /// <summary>
  /// Single-use: Run accepts work once per instance, and the results stay in the public Entries,
  /// EntryPositions and ResourceDictionaryPositions after it returns.
  /// </summary>
  public class EntriesReader
  {
    /// <summary>
    /// Initial means not yet run and UsedUp means finished. The ReadEntry* states are passed
    /// through in order for each entry, and the three ReadEntryValueEnd* states differ only in
    /// which state follows committing the value.
    /// </summary>
    public enum State
    {
      Initial, GenericRead, UsedUp, ReadEntryElementStart, ReadEntryValueBegin, ReadEntryValueEndClear, ReadEntryValueNodes, ReadEntryValueEndError, ReadEntryValueEndNewEntry
    }

    /// <summary>
    /// Record makes Run wrap the reader so element positions can be captured; Drop reads without
    /// positions and leaves both position lists empty.
    /// </summary>
    public enum EntryPositionsFlag
    {
      Drop, Record
    }

    /// <summary>
    /// Starts at Initial, the only state in which Run accepts work; nothing here sets it back to
    /// Initial, so a finished reader stays UsedUp.
    /// </summary>
    private readonly IProperty<State> myState = new Property<State>(EternalLifetime.Instance, "State", State.Initial);
    [NotNull] private readonly ILogger myLogger;
    /// <summary>
    /// Result map; a later entry with the same key overwrites an earlier one.
    /// </summary>
    [NotNull] public readonly Dictionary<string, object> Entries = new Dictionary<string, object>();
    [CanBeNull] private XmlReader myXmlReader;
    /// <summary>
    /// Non-null only when positions are recorded, and then it is the same object as myXmlReader, so
    /// reading through either one advances both.
    /// </summary>
    [CanBeNull] private LocationAwareXmlReader myLocationAwareXmlReader;
    /// <summary>
    /// One pair per entry element met, in document order, including entries skipped because their
    /// key was empty.
    /// </summary>
    [NotNull] public readonly List<Pair<string, LocationAwareXmlReader.NodePosition>> EntryPositions = new List<Pair<string, LocationAwareXmlReader.NodePosition>>();
    [NotNull] public readonly List<LocationAwareXmlReader.NodePosition> ResourceDictionaryPositions = new List<LocationAwareXmlReader.NodePosition>();
    /// <summary>
    /// Reused as the content buffer of every entry and cleared in Step_ReadEntryElementStart, so it
    /// holds at most one entry's text at a time.
    /// </summary>
    [NotNull] private readonly StringBuilder mySharedContentBuilder = new StringBuilder();
    [NotNull] private readonly SettingsStorageXmlHelpers.XmlNamespaceDescriptions myXmlNamespaceDescriptions = new SettingsStorageXmlHelpers.XmlNamespaceDescriptions();
    /// <summary>
    /// Set at an entry's start element and cleared when its content is committed; the
    /// ReadEntryValue* steps require it.
    /// </summary>
    [CanBeNull] private ReadEntryValueData myReadEntryValueData;

    public EntriesReader([NotNull] ILogger logger)
    {
      if (logger == null)
      {
        throw new ArgumentNullException("logger");
      }
      myLogger = logger;
    }

    /// <summary>
    /// Reads the whole document and returns this for chaining. An exception from a single step is
    /// logged and reading resumes in GenericRead from wherever the reader stands, so one bad entry
    /// does not stop the rest; only reaching UsedUp ends the loop.
    /// </summary>
    [NotNull]
    public EntriesReader Run([NotNull] XmlReader reader, EntryPositionsFlag entryPositionsFlag)
    {
      if (reader == null)
      {
        throw new ArgumentNullException("reader");
      }
      if (myState.Value != State.Initial)
      {
        throw new InvalidOperationException("The object is not clean. Create a new one.");
      }
      if (entryPositionsFlag == EntryPositionsFlag.Record)
      {
        // A reader that is already location-aware is used as is, not wrapped again.
        myXmlReader = myLocationAwareXmlReader = reader as LocationAwareXmlReader ?? new LocationAwareXmlReader(reader);
      }
      else
      {
        myXmlReader = reader;
        myLocationAwareXmlReader = null;
      }
      myState.Value = State.GenericRead;
      try
      {
        while (myState.Value != State.UsedUp)
        {
          try
          {
            Step();
          }
          catch (Exception e)
          {
            // A UsedUp state is left as it is so the loop can still end.
            myLogger.LogAlgorithmError(e);
            if (myState.Value != State.UsedUp)
              myState.Value = State.GenericRead;
          }
        }
      }
      catch (Exception e)
      {
        // Reached only if something outside Step throws, such as the logging itself; the results
        // gathered so far remain available.
        myLogger.LogAlgorithmError(new InvalidOperationException("The read process has failed.", e));
      }
      myXmlReader = null;
      return this;
    }

    /// <summary>
    /// Runs one unit of work for the current state; Initial and UsedUp do nothing, and an unknown
    /// state ends the run.
    /// </summary>
    private void Step()
    {
      switch (myState.Value)
      {
        case State.Initial:
          break;
        case State.GenericRead:
          Step_GenericRead();
          break;
        case State.UsedUp:
          break;
        case State.ReadEntryElementStart:
          Step_ReadEntryElementStart();
          break;
        case State.ReadEntryValueBegin:
          Step_ReadEntryValueBegin();
          break;
        case State.ReadEntryValueEndClear:
          Step_ReadEntryValueEndClear();
          break;
        case State.ReadEntryValueNodes:
          Step_ReadEntryValueNodes();
          break;
        case State.ReadEntryValueEndError:
          Step_ReadEntryValueEndError();
          break;
        case State.ReadEntryValueEndNewEntry:
          Step_ReadEntryValueEndNewEntry();
          break;
        default:
          myLogger.LogAlgorithmError(new InvalidOperationException(string.Format("State {0} unexpected.", myState.Value)));
          myState.Value = State.UsedUp;
          break;
      }
    }

    /// <summary>
    /// Advances one node inside an entry's element and either collects its text or decides that the
    /// entry has ended. The end is found by depth: a node at or above the entry element's depth,
    /// such as its own closing tag, ends it cleanly. A nested element also ends it, and hands over
    /// to a new entry if that element is itself an entry type.
    /// </summary>
    private void Step_ReadEntryValueNodes()
    {
      if (myReadEntryValueData == null)
      {
        throw new InvalidOperationException("Missing state data.");
      }
      try
      {
        // A failed read is logged, and the ReadState check below turns it into the error ending.
        myXmlReader.Read();
      }
      catch (Exception e)
      {
        myLogger.LogOuterDataException(e);
      }
      if (myXmlReader.ReadState != ReadState.Interactive)
      {
        myState.Value = State.ReadEntryValueEndError;
        return;
      }
      // For example, with the entry at depth 2 its text is at depth 3 and its closing tag back at
      // depth 2, which lands here.
      if (myXmlReader.Depth <= myReadEntryValueData.EntryElementDepth)
      {
        myState.Value = State.ReadEntryValueEndClear;
        return;
      }
      switch (myXmlReader.NodeType)
      {
        case XmlNodeType.None:
          break;
        // Content is never taken from child elements: any child element finishes the current entry
        // with the text gathered so far.
        case XmlNodeType.Element:
          if (myLocationAwareXmlReader != null && Step_Any_IsResourceDictionaryElement())
          {
            ResourceDictionaryPositions.Add(myLocationAwareXmlReader.CurrentPositionSnapshot());
          }
          SettingsStorageHelpers.StorageValueTypeId? typeid = Step_Any_TryGetEntryTypeId();
          if (typeid != null)
          {
            // The reader stays on the nested element, so ReadEntryElementStart takes it up as the
            // next entry.
            myState.Value = State.ReadEntryValueEndNewEntry;
          }
          else
          {
            // The next GenericRead reads past this element, so any later text of the current entry
            // is not added to it.
            myState.Value = State.ReadEntryValueEndClear;
          }
          break;
        case XmlNodeType.Attribute:
          break;
        // Text and CDATA pieces are joined in document order; for example "a" followed by a CDATA
        // "<b>" gives "a<b>".
        case XmlNodeType.Text:
          if (myXmlReader.HasValue)
          {
            myReadEntryValueData.ContentBuilder.Append(myXmlReader.Value);
          }
          break;
        case XmlNodeType.CDATA:
          if (myXmlReader.HasValue)
          {
            myReadEntryValueData.ContentBuilder.Append(myXmlReader.Value);
          }
          break;
        case XmlNodeType.EntityReference:
          try
          {
            if (myXmlReader.CanResolveEntity)
            {
              // After resolving, the entity's replacement text arrives as the following nodes,
              // which then pass through this switch.
              myXmlReader.ResolveEntity();
            }
          }
          catch (Exception e)
          {
            myLogger.LogOuterDataException(e);
          }
          break;
        case XmlNodeType.Entity:
          break;
        case XmlNodeType.ProcessingInstruction:
          break;
        case XmlNodeType.Comment:
          break;
        case XmlNodeType.Document:
          throw new InvalidOperationException(string.Format("A totally unexpected node of type {0}.", myXmlReader.NodeType));
        case XmlNodeType.DocumentType:
          throw new InvalidOperationException(string.Format("A totally unexpected node of type {0}.", myXmlReader.NodeType));
        case XmlNodeType.DocumentFragment:
          throw new InvalidOperationException(string.Format("A totally unexpected node of type {0}.", myXmlReader.NodeType));
        case XmlNodeType.Notation:
          break;
        // Insignificant whitespace is dropped; whitespace inside text nodes is kept and handled
        // later by ParseValue.
        case XmlNodeType.Whitespace:
          break;
        // Whitespace that counts, for example under xml:space="preserve", is kept as content.
        case XmlNodeType.SignificantWhitespace:
          myReadEntryValueData.ContentBuilder.Append(myXmlReader.Value);
          break;
        case XmlNodeType.EndElement:
          Console.WriteLine("Here!");
          break;
        case XmlNodeType.EndEntity:
          break;
        case XmlNodeType.XmlDeclaration:
          break;
        default:
          throw new InvalidOperationException(string.Format("Unexpected node type {0} at {1}.", myXmlReader.NodeType, myLocationAwareXmlReader != null ? myLocationAwareXmlReader.CurrentPositionSnapshot().ToString() : "<not-location-aware>"));
      }
    }

    /// <summary>
    /// Each end step sets the next state before committing. If parsing throws, Run logs it and
    /// resets to GenericRead, and the commit's finally has already cleared myReadEntryValueData.
    /// </summary>
    private void Step_ReadEntryValueEndClear()
    {
      if (myReadEntryValueData == null)
      {
        throw new InvalidOperationException("Missing state data.");
      }
      myState.Value = State.GenericRead;
      Step_ReadEntryValueEnd_CommitContent();
    }

    /// <summary>
    /// Used when the reader stops being interactive in the middle of an entry; the content read so
    /// far is still committed, and the next GenericRead finds the end of input.
    /// </summary>
    private void Step_ReadEntryValueEndError()
    {
      if (myReadEntryValueData == null)
      {
        throw new InvalidOperationException("Missing state data.");
      }
      myState.Value = State.GenericRead;
      Step_ReadEntryValueEnd_CommitContent();
    }

    /// <summary>
    /// The nested entry element the reader is on becomes the next entry once this one is stored.
    /// </summary>
    private void Step_ReadEntryValueEndNewEntry()
    {
      if (myReadEntryValueData == null)
      {
        throw new InvalidOperationException("Missing state data.");
      }
      myState.Value = State.ReadEntryElementStart;
      Step_ReadEntryValueEnd_CommitContent();
    }

    /// <summary>
    /// Parses the gathered text by the entry's type and stores it under the entry key; the finally
    /// clears the per-entry data whether or not parsing succeeded.
    /// </summary>
    private void Step_ReadEntryValueEnd_CommitContent()
    {
      try
      {
        try
        {
          // Taken out before the finally runs, since the shared builder is cleared for the next
          // entry.
          string content = myReadEntryValueData.ContentBuilder.ToString();
          object value = Step_ReadEntryValueEnd_CommitContent_ParseValue(content, myReadEntryValueData.TypeId, myReadEntryValueData.XmlSpace);
          Step_ReadEntryValueEnd_CommitContent_WarnIfDuplicate(value);
          Entries[myReadEntryValueData.Key] = value;
        }
        catch (Exception)
        {
          throw;
        }
      }
      finally
      {
        myReadEntryValueData = null;
      }
    }

    /// <summary>
    /// Only logs; the caller still overwrites, so the last occurrence in the document wins.
    /// </summary>
    private void Step_ReadEntryValueEnd_CommitContent_WarnIfDuplicate([NotNull] object value)
    {
      if (value == null)
      {
        myLogger.LogAssertion(new ArgumentNullException("value"));
        return;
      }
      if (Entries.ContainsKey(myReadEntryValueData.Key))
      {
        WarningException warningException = new WarningException(string.Format("Duplicate entry with key {0}. Using the second occurence.", myReadEntryValueData.Key.QuoteIfNeeded()));
        myLogger.LogExceptionSilently(warningException);
      }
    }

    /// <summary>
    /// Runs while the reader is still on the entry's start element.
    /// </summary>
    private void Step_ReadEntryValueBegin()
    {
      if (myReadEntryValueData == null)
      {
        throw new InvalidOperationException("Missing state data.");
      }
      // For example an empty String element is committed as empty content. That gives an empty
      // string for String and an empty array for Blob, while Boolean, Integer and Floating fail
      // parsing and the failure is logged.
      if (myXmlReader.IsEmptyElement)
      {
        myState.Value = State.ReadEntryValueEndClear;
        WarningException warningException = new WarningException(string.Format("Encountered an empty settings entry element of type {0} with key {1}, which is not XAML-compliant. Treating as if it's a valid non-empty element with empty content.", myReadEntryValueData.TypeId, myReadEntryValueData.Key.QuoteIfNeeded()));
        myLogger.LogExceptionSilently(warningException);
        return;
      }
      myState.Value = State.ReadEntryValueNodes;
    }

    /// <summary>
    /// Runs with the reader on an entry element; typeId is worked out again from it and throws if
    /// the element is not an entry.
    /// </summary>
    private void Step_ReadEntryElementStart()
    {
      SettingsStorageHelpers.StorageValueTypeId typeId = Step_Any_GetEntryTypeId();
      string key = Step_ReadEntryElementStart_GetEntryKey();
      if (myLocationAwareXmlReader != null)
      {
        // Recorded before the key check, so EntryPositions also lists entries that have no key.
        EntryPositions.Add(Pair.Of(key, myLocationAwareXmlReader.CurrentPositionSnapshot()));
      }
      if (key.IsEmpty())
      {
        myState.Value = State.GenericRead;
        WarningException warningException = new WarningException(string.Format("Encountered a settings entry element of type {0} without a settings key specified on it. Skipping.", typeId));
        myLogger.LogExceptionSilently(warningException);
        return;
      }
      myState.Value = State.ReadEntryValueBegin;
      // Depth and XmlSpace are read here from the element itself, because the key lookup moves the
      // reader back to the element first.
      myReadEntryValueData = new ReadEntryValueData(typeId, key,
        mySharedContentBuilder.With(sb =>
        {
          sb.Length = 0;
        }),
        myXmlReader.Depth, myXmlReader.XmlSpace);
    }

    /// <summary>
    /// Finds the entry key: first the Key attribute in the XAML namespace, then any attribute named
    /// Key whose namespace URI myXmlNamespaceDescriptions classifies as Markup. The first non-empty
    /// match wins, and null or empty means the entry has no key.
    /// </summary>
    [CanBeNull]
    private string Step_ReadEntryElementStart_GetEntryKey()
    {
      const string ourKeyAttributeLocalName = "Key";
      string key = null;
      try
      {
        key = myXmlReader.GetAttribute(ourKeyAttributeLocalName, "http://schemas.microsoft.com/winfx/2006/xaml");
      }
      catch (Exception e)
      {
        myLogger.LogOuterDataException(e);
      }
      if (!key.IsEmpty())
      {
        return key;
      }
      // The scan stops at the first non-empty key it finds.
      if (myXmlReader.MoveToFirstAttribute())
      {
        try
        {
          do
          {
            if (myXmlReader.LocalName == ourKeyAttributeLocalName && myXmlNamespaceDescriptions.ResolveNamespaceUri(myXmlReader.NamespaceURI) == SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.Markup && !myXmlReader.Value.IsEmpty())
            {
              key = myXmlReader.Value;
            }
          }
          while (key.IsEmpty() && myXmlReader.MoveToNextAttribute());
        }
        catch (Exception e)
        {
          myLogger.LogOuterDataException(e);
        }
        try
        {
          // Returns the reader from the attributes to the element, which the later Depth,
          // IsEmptyElement and XmlSpace reads need.
          myXmlReader.MoveToElement();
        }
        catch (Exception e)
        {
          myLogger.LogOuterDataException(e);
        }
      }
      return key;
    }

    /// <summary>
    /// Strict form of Step_Any_TryGetEntryTypeId, for callers that must be on an entry element.
    /// </summary>
    private SettingsStorageHelpers.StorageValueTypeId Step_Any_GetEntryTypeId()
    {
      SettingsStorageHelpers.StorageValueTypeId? value = Step_Any_TryGetEntryTypeId();
      if (value == null)
      {
        throw new InvalidOperationException("Not positioned on an entry element.");
      }
      return value.Value;
    }

    /// <summary>
    /// Moves to the next element in document order, going into children, and marks it when it is an
    /// entry. A non-entry element leaves the state at GenericRead, so the next step goes on past
    /// it.
    /// </summary>
    private void Step_GenericRead()
    {
      try
      {
        if (!myXmlReader.Read())
        {
          myState.Value = State.UsedUp;
          return;
        }
      }
      catch (Exception e)
      {
        // A failed read is logged, and the ReadState check in SkipToElement decides whether
        // reading can go on.
        myLogger.LogOuterDataException(e);
      }
      Step_GenericRead_SkipToElement();
      if (myState.Value == State.UsedUp)
      {
        return;
      }
      // Checked for every element reached, so nested ResourceDictionary elements are recorded too.
      if (myLocationAwareXmlReader != null && Step_Any_IsResourceDictionaryElement())
      {
        ResourceDictionaryPositions.Add(myLocationAwareXmlReader.CurrentPositionSnapshot());
      }
      if (Step_Any_TryGetEntryTypeId() != null)
      {
        myState.Value = State.ReadEntryElementStart;
      }
    }

    /// <summary>
    /// True for an element named ResourceDictionary whose namespace URI maps to the SystemWindows
    /// kind; on any other node type it logs and returns false.
    /// </summary>
    private bool Step_Any_IsResourceDictionaryElement()
    {
      if (myXmlReader.NodeType != XmlNodeType.Element)
      {
        myLogger.LogAlgorithmError(new InvalidOperationException(string.Format("Cannot check for a resource dictionary: the reader is positioned on {0} instead of an element.", myXmlReader.NodeType)));
        return false;
      }
      return myXmlNamespaceDescriptions.ResolveNamespaceUri(myXmlReader.NamespaceURI) == SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.SystemWindows && myXmlReader.LocalName == typeof(ResourceDictionary).Name;
    }

    /// <summary>
    /// Advances until the reader is on an element. The Initial check lets it start on a fresh
    /// reader, and end of input or an error stops it and sets UsedUp.
    /// </summary>
    private void Step_GenericRead_SkipToElement()
    {
      try
      {
        do
        {
          if (myXmlReader.ReadState != ReadState.Interactive && myXmlReader.ReadState != ReadState.Initial)
          {
            break;
          }
        }
        while (myXmlReader.NodeType != XmlNodeType.Element && myXmlReader.Read());
      }
      catch (Exception e)
      {
        myLogger.LogOuterDataException(e);
      }
      if (myXmlReader.ReadState != ReadState.Interactive)
      {
        myState.Value = State.UsedUp;
      }
    }

    /// <summary>
    /// Maps the current element to an entry type by namespace kind and local name: Boolean,
    /// Integer, Floating and String in the System kind, and Blob in the Settings kind. Any other
    /// element gives null, and a node that is not an element throws.
    /// </summary>
    [CanBeNull]
    private SettingsStorageHelpers.StorageValueTypeId? Step_Any_TryGetEntryTypeId()
    {
      if (myXmlReader.NodeType != XmlNodeType.Element)
      {
        InvalidOperationException invalidOperationException = new InvalidOperationException(string.Format("Can only get entry type ID on an element, not {0}.", myXmlReader.NodeType));
        throw invalidOperationException;
      }
      SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind namespaceUriKind = myXmlNamespaceDescriptions.ResolveNamespaceUri(myXmlReader.NamespaceURI);
      switch (namespaceUriKind)
      {
        case SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.System:
          if (myXmlReader.LocalName == SettingsStorageXmlHelpers.LocalName.Boolean)
          {
            return SettingsStorageHelpers.StorageValueTypeId.Boolean;
          }
          if (myXmlReader.LocalName == SettingsStorageXmlHelpers.LocalName.Integer)
          {
            return SettingsStorageHelpers.StorageValueTypeId.Integer;
          }
          if (myXmlReader.LocalName == SettingsStorageXmlHelpers.LocalName.Floating)
          {
            return SettingsStorageHelpers.StorageValueTypeId.Floating;
          }
          if (myXmlReader.LocalName == SettingsStorageXmlHelpers.LocalName.String)
          {
            return SettingsStorageHelpers.StorageValueTypeId.String;
          }
          break;
        case SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.Settings:
          if (myXmlReader.LocalName == SettingsStorageXmlHelpers.LocalName.Blob)
          {
            return SettingsStorageHelpers.StorageValueTypeId.Blob;
          }
          break;
        case SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.Markup:
          break;
        case SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.Etc:
          break;
        case SettingsStorageXmlHelpers.XmlNamespaceDescriptions.NamespaceUriKind.SystemWindows:
          break;
        default:
          myLogger.LogAssertion(new InvalidOperationException(string.Format("Unexpected element namespace uri kind {0}.", namespaceUriKind)));
          break;
      }
      return null;
    }

    /// <summary>
    /// Turns an entry's raw text into the typed value for typeid, or throws an
    /// InvalidOperationException that names the type and carries the cause.
    /// </summary>
    [NotNull]
    private object Step_ReadEntryValueEnd_CommitContent_ParseValue([NotNull] string sContent, SettingsStorageHelpers.StorageValueTypeId typeid, XmlSpace xmlSpace)
    {
      if (sContent == null)
      {
        throw new ArgumentNullException("sContent");
      }
      try
      {
        object value = null;
        bool emptyContent = false;
        bool fallbackToInvariantParsing = false;
        switch (typeid)
        {
          // bool.TryParse accepts "true" or "False" in any letter case; other text goes on to the
          // invariant fallback below.
          case SettingsStorageHelpers.StorageValueTypeId.Boolean:
            if (sContent.IsEmpty())
            {
              emptyContent = true;
            }
            else if (bool.TryParse(sContent, out bool bValue))
            {
              value = bValue;
            }
            else
            {
              fallbackToInvariantParsing = true;
            }
            break;
          // long.TryParse uses the current culture, so text it rejects gets a second try through
          // ParseInvariantString.
          case SettingsStorageHelpers.StorageValueTypeId.Integer:
            if (sContent.IsEmpty())
            {
              emptyContent = true;
            }
            else if (long.TryParse(sContent, out long lValue))
            {
              value = lValue;
            }
            else
            {
              fallbackToInvariantParsing = true;
            }
            break;
          // Already parsed invariantly: "1.5" gives 1.5, while "1,5" fails here and goes on to the
          // fallback.
          case SettingsStorageHelpers.StorageValueTypeId.Floating:
            if (sContent.IsEmpty())
            {
              emptyContent = true;
            }
            else if (double.TryParse(sContent, NumberStyles.Float, CultureInfo.InvariantCulture, out double dValue))
            {
              value = dValue;
            }
            else
            {
              fallbackToInvariantParsing = true;
            }
            break;
          case SettingsStorageHelpers.StorageValueTypeId.String:
            // Without preserved space, both ends are trimmed and each inner run of whitespace
            // becomes one space, so " a\n\t b " gives "a b".
            value = xmlSpace == XmlSpace.Preserve ? sContent : myRegexNonPreserveSpaceMiddle.Replace(myRegexNonPreserveSpaceEnds.Replace(sContent, ""), " ");
            break;
          case SettingsStorageHelpers.StorageValueTypeId.Blob:
            // Content made only of whitespace counts as empty and gives a shared empty array; for
            // Blob empty content is not an error, unlike Boolean, Integer and Floating.
            if (sContent.IsEmpty() || sContent.Trim().IsEmpty())
            {
              value = EmptyArray<byte>.Instance;
            }
            else
            {
              value = Convert.FromBase64String(sContent);
            }
            break;
          default:
            throw new InvalidOperationException(string.Format("Unexpected entry type ID {0}.", typeid));
        }
        if (emptyContent)
        {
          throw new InvalidOperationException(string.Format("The values of type {0} cannot have empty content.", typeid));
        }
        if (value == null)
        {
          // Fallback: parse as the CLR type that MapTypeIds gives for typeid.
          if (fallbackToInvariantParsing)
          {
            value = sContent.ParseInvariantString(SettingsStorageHelpers.MapTypeIds.GetRightByLeft(typeid), myLogger);
          }
        }
        if (value == null)
        {
          throw new InvalidOperationException("Could not coerce content to the value type.");
        }
        // The result must be exactly the CLR type mapped to typeid; any other runtime type is
        // rejected.
        if (value.GetType() != SettingsStorageHelpers.MapTypeIds.GetRightByLeft(typeid))
        {
          InvalidOperationException exception = new InvalidOperationException("Value parsing failed to yield the correct value type.");
          throw exception;
        }
        return value;
      }
      catch (Exception e)
      {
        InvalidOperationException invalidOperationException = new InvalidOperationException(string.Format("The settings entry value of type {0} could not be parsed.", typeid), e);
        throw invalidOperationException;
      }
    }

    /// <summary>
    /// Used only for String entries without preserved space: the first pattern strips leading and
    /// trailing whitespace, and the second collapses inner runs.
    /// </summary>
    [NotNull] private static readonly Regex myRegexNonPreserveSpaceEnds = new Regex(@"^\s+|\s+$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    [NotNull] private static readonly Regex myRegexNonPreserveSpaceMiddle = new Regex(@"\s+", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Per-entry state, captured at the entry's start element and used up by the commit.
    /// </summary>
    private class ReadEntryValueData
    {
      public readonly SettingsStorageHelpers.StorageValueTypeId TypeId;
      [NotNull] public readonly string Key;
      [NotNull] public readonly StringBuilder ContentBuilder;
      /// <summary>
      /// Depth of the entry's start element; nodes deeper than this belong to the entry.
      /// </summary>
      public readonly int EntryElementDepth;
      /// <summary>
      /// xml:space in force at the entry element, which decides whether String content keeps its
      /// whitespace.
      /// </summary>
      public readonly XmlSpace XmlSpace;

      public ReadEntryValueData(SettingsStorageHelpers.StorageValueTypeId typeId, [NotNull] string key, [NotNull] StringBuilder contentBuilder, int entryElementDepth, XmlSpace xmlSpace)
      {
        // An empty key is refused here as well, though ReadEntryElementStart already skips such
        // entries before this point.
        if (key.IsEmpty())
        {
          throw new ArgumentNullException("key");
        }
        if (contentBuilder == null)
        {
          throw new ArgumentNullException("contentBuilder");
        }
        TypeId = typeId;
        Key = key;
        ContentBuilder = contentBuilder;
        EntryElementDepth = entryElementDepth;
        XmlSpace = xmlSpace;
      }
    }
  }
}
