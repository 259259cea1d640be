/*
 * Writes a dictionary of settings entries as XAML resource-dictionary XML. It either builds a new
 * document or rewrites an existing one so that formatting, comments and unrelated elements survive
 * and only differing entries are touched. Run first reads the source through an EntriesReader to
 * learn its values and where each entry and resource dictionary sits. It then plans a
 * position-ordered list of actions (keep, delete, change value, insert after), and replays a
 * second read of the source into the writer, applying each action as the reader reaches its
 * position. The reader and writer come from callbacks that hand a stream to a delegate, and the
 * result tells whether meaningful entries, only other content, or nothing remains.
 */
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Special;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;

namespace JetBrains.Application.Settings.Storage.Persistence
{
	/// <summary>
	/// Holds no static fields; all working state lives in locals of Run_UpdateExistingXml and in
	/// the values it passes to its helpers.
	/// </summary>
	public static class EntriesWriter
	{
		/// <summary>
		/// What happens to the source element at a planned position: copy it, drop it with its
		/// content, rewrite its value, or write a new entry when the reader reaches that position's
		/// end.
		/// </summary>
		private enum EntryElementAction
		{
			Keep, Delete, ChangeValue, InsertAfter
		}

		/// <summary>
		/// One planned step: the source position it applies to, the action, and the entry key it
		/// concerns. The replay expects these in ascending position order and only moves its cursor
		/// forward.
		/// </summary>
		private struct PositionAction
		{
			public LocationAwareXmlReader.NodePosition Position;
			public EntriesWriter.EntryElementAction Action;
			public string Key;

			public static EntriesWriter.PositionAction Of(
				LocationAwareXmlReader.NodePosition position, EntriesWriter.EntryElementAction action, string key)
			{
				return new EntriesWriter.PositionAction {
					Position = position,
					Action = action,
					Key = key
				};
			}
		}

		public enum RunResult
		{
			/// <summary>
			/// At least one entry was written and, when an existing document was updated, something
			/// differed from it.
			/// </summary>
			NewSignificantContent,
			/// <summary>
			/// The document already held exactly these keys and values, or a callback never ran;
			/// output may still have been written.
			/// </summary>
			NoChange,
			/// <summary>
			/// No entries remain, but elements other than resource dictionaries and planned entries
			/// were copied.
			/// </summary>
			NoSignificantContent,
			/// <summary>
			/// No entries remain and nothing else of value was copied, leaving at most
			/// resource-dictionary wrappers.
			/// </summary>
			NoContentAtAll
		}

		/// <summary>
		/// Validates the arguments, then picks a path: when the source can't be read, all entries
		/// go into a fresh document; otherwise the source is rewritten through a second read.
		/// </summary>
		public static EntriesWriter.RunResult Run(
			[NotNull] Dictionary<string, object> entries,
			[NotNull] Action<Action<XmlReader>> FCreateReader,
			[NotNull] Action<Action<XmlWriter>> FCreateWriter,
			[NotNull] ILogger loggerForReading,
			[NotNull] ILogger loggerForWriting)
		{
			if (entries == null) 
				throw new ArgumentNullException("entries");
			if (FCreateReader == null) 
				throw new ArgumentNullException("FCreateReader");
			if (FCreateWriter == null) 
				throw new ArgumentNullException("FCreateWriter");
			if (loggerForReading == null) 
				throw new ArgumentNullException("loggerForReading");
			if (loggerForWriting == null) 
				throw new ArgumentNullException("loggerForWriting");
			// Null covers a failed read, a null reader and a reader callback that never invoked
			// its delegate.
			EntriesReader entriesReader = EntriesWriter.Run_ReadExistingXmlForPositions(FCreateReader, loggerForReading, loggerForWriting);
			
			if (entriesReader == null) 
				return EntriesWriter.Run_WriteFromScratch(entries, FCreateWriter, loggerForWriting);
			
			return EntriesWriter.Run_UpdateExistingXml(entries, FCreateReader, FCreateWriter, entriesReader, loggerForWriting);
		}

		/// <summary>
		/// Plans, then applies, a minimal rewrite. Example: the dictionary holds B and D; entries
		/// hold A, C, a changed D and E. B becomes Delete, A goes right after the dictionary's
		/// opening tag, C after B's end, D gets ChangeValue and E goes after D's end.
		/// </summary>
		private static EntriesWriter.RunResult Run_UpdateExistingXml([NotNull] Dictionary<string, object> entries, [NotNull] Action<Action<XmlReader>> FCreateReader, [NotNull] Action<Action<XmlWriter>> FCreateWriter, [NotNull] EntriesReader enreader, [NotNull] ILogger logger)
		{
			Dictionary<string, object> entriesExisting = enreader.Entries;
			// Keys the document has but the new entries lack; their elements are deleted.
			JetHashSet<string> hashsetEntriesDeleted = new JetHashSet<string>();
			foreach (string key in entriesExisting.Keys)
			{
				if (!entries.ContainsKey(key))
				{
					hashsetEntriesDeleted.Add(key);
				}
			}
			// Keys present in the new entries but absent from the document; these are the ones
			// inserted below.
			JetHashSet<string> hashsetEntriesRemoved = new JetHashSet<string>();
			// Keys present in both whose values differ according to
			// SettingsStorageHelpers.ValueEquals.
			JetHashSet<string> hashsetEntriesChanged = new JetHashSet<string>();
			foreach (KeyValuePair<string, object> pair in entries)
			{
				object valueExisting;
				if (!entriesExisting.TryGetValue(pair.Key, out valueExisting))
				{
					hashsetEntriesRemoved.Add(pair.Key);
				}
				else if (!SettingsStorageHelpers.ValueEquals(pair.Value, valueExisting))
				{
					hashsetEntriesChanged.Add(pair.Key);
				}
			}
			
			// The dictionary that receives new keys: none, the only one, or the shallowest of
			// several, with ties broken by the positions' own ordering.
			LocationAwareXmlReader.NodePosition? posExistingResourceDictionary;
			if (CollectionUtil.IsEmpty(enreader.ResourceDictionaryPositions))
			{
				posExistingResourceDictionary = null;
			}
			else if (CollectionUtil.IsSingle(enreader.ResourceDictionaryPositions))
			{
				posExistingResourceDictionary = new LocationAwareXmlReader.NodePosition?(enreader.ResourceDictionaryPositions.Single());
			}
			else
			{
				posExistingResourceDictionary = new LocationAwareXmlReader.NodePosition?(enreader.ResourceDictionaryPositions.OrderBy(JetFunc<LocationAwareXmlReader.NodePosition>.Identity, JetBrains.Comparer.Create(delegate(LocationAwareXmlReader.NodePosition a, LocationAwareXmlReader.NodePosition b)
				{
					int result = a.Depth.CompareTo(b.Depth);
					if (result != 0)
					{
						return result;
					}
					return a.CompareTo(b);
				}))
				.First<LocationAwareXmlReader.NodePosition>());
			}
			// The plan, built in the order the reader recorded the entries and walked by the
			// replay with a single forward cursor.
			List<EntriesWriter.PositionAction> elementactions = new List<EntriesWriter.PositionAction>();
			// Maps a changed key to the index of its latest ChangeValue action.
			Dictionary<string, int> dictEntryPath2IndexAdd = new Dictionary<string, int>();
			
			// New keys written right after the chosen dictionary's opening tag, or into a freshly
			// opened dictionary when the source has none.
			List<string> entriesInsertFirstInResourceDictionary = new List<string>();
			// Sorted so that new keys can be merged into the recorded entries with the single
			// forward pointer nextIndexInsert.
			List<string> entriesSortedToInsert = hashsetEntriesRemoved.ToList<string>();
			entriesSortedToInsert.Sort();
			int nextIndexInsert = 0;
			
			// Scratch list of pending new keys that sort before the current dictionary entry.
			List<string> unfilledsuffix = new List<string>();
			// Whether the previous recorded entry lay inside the chosen dictionary; this marks the
			// point where the entries leave it.
			bool isPrevEntryPredefined = false;
			for (int nIndexEntry = 0; nIndexEntry < enreader.EntryPositions.Count; nIndexEntry++)
			{
				string path = enreader.EntryPositions[nIndexEntry].First;
				LocationAwareXmlReader.NodePosition posEntry = enreader.EntryPositions[nIndexEntry].Second;
				// Only entries inside the chosen dictionary take part in the sorted merge of new
				// keys.
				bool isEntryPredefined = posExistingResourceDictionary != null && posEntry.IsDescendantOf(posExistingResourceDictionary.Value);
				if (isEntryPredefined)
				{
					unfilledsuffix.Clear();
					// Pulls every pending new key that sorts before this entry's path, comparing
					// ordinally and ignoring case.
					while (nextIndexInsert < entriesSortedToInsert.Count && string.Compare(entriesSortedToInsert[nextIndexInsert], path, StringComparison.OrdinalIgnoreCase) < 0)
					{
						unfilledsuffix.Add(entriesSortedToInsert[nextIndexInsert]);
						nextIndexInsert++;
					}
					// With nothing planned yet there is no earlier element to follow, so these
					// keys go to the dictionary's start.
					if (CollectionUtil.IsEmpty<EntriesWriter.PositionAction>(elementactions))
					{
						entriesInsertFirstInResourceDictionary.AddRange(unfilledsuffix);
					}
					else
					{
						// Otherwise they follow the last planned element. A position with no tag
						// kind is switched to its closing kind so it matches the node where that
						// element ends. NodePosition is a value type, so only this local copy
						// changes.
						LocationAwareXmlReader.NodePosition positionInsertAfter = elementactions.Last<EntriesWriter.PositionAction>().Position;
						if (positionInsertAfter.ElementTagKind == LocationAwareXmlReader.NodePosition.ElementTagKinds.None)
						{
							positionInsertAfter.ElementTagKind = LocationAwareXmlReader.NodePosition.ElementTagKinds.Closing;
						}
						elementactions.AddRange(from sInsertKey in unfilledsuffix
						select EntriesWriter.PositionAction.Of(positionInsertAfter, EntriesWriter.EntryElementAction.InsertAfter, sInsertKey));
					}
				}
				else if (isPrevEntryPredefined)
				{
					// The previous entry was the last one inside the dictionary, so every
					// remaining new key goes after its end and none lands among the entries
					// outside. Index zero has no previous entry, so that case only logs an
					// assertion.
					if (nIndexEntry == 0)
					{
						logger.LogAssertion(new InvalidOperationException("The prev entry is reported to be in the resource dictionary, but the current entry is the first one."));
					}
					else
					{
						LocationAwareXmlReader.NodePosition posElement = enreader.EntryPositions[nIndexEntry - 1].Second;
						if (posElement.ElementTagKind == LocationAwareXmlReader.NodePosition.ElementTagKinds.None)
						{
							posElement.ElementTagKind = LocationAwareXmlReader.NodePosition.ElementTagKinds.Closing;
						}
						while (nextIndexInsert < entriesSortedToInsert.Count)
						{
							elementactions.Add(EntriesWriter.PositionAction.Of(posElement, EntriesWriter.EntryElementAction.InsertAfter, entriesSortedToInsert[nextIndexInsert]));
							nextIndexInsert++;
						}
					}
				}
				isPrevEntryPredefined = isEntryPredefined;
				// A recorded path that is either a new-only key or a key no longer present is
				// deleted; a new-only key is then written fresh by its insert action.
				if (hashsetEntriesRemoved.Contains(path))
				{
					elementactions.Add(EntriesWriter.PositionAction.Of(posEntry, EntriesWriter.EntryElementAction.Delete, path));
				}
				else if (hashsetEntriesDeleted.Contains(path))
				{
					elementactions.Add(EntriesWriter.PositionAction.Of(posEntry, EntriesWriter.EntryElementAction.Delete, path));
				}
				else if (hashsetEntriesChanged.Contains(path))
				{
					int index;
					// A changed key recorded more than once keeps ChangeValue only at its last
					// occurrence; the earlier action is demoted to Keep and copied unchanged.
					if (dictEntryPath2IndexAdd.TryGetValue(path, out index))
					{
						EntriesWriter.PositionAction value = elementactions[index];
						value.Action = EntriesWriter.EntryElementAction.Keep;
						elementactions[index] = value;
					}
					elementactions.Add(EntriesWriter.PositionAction.Of(posEntry, EntriesWriter.EntryElementAction.ChangeValue, path));
					dictEntryPath2IndexAdd[path] = elementactions.Count - 1;
				}
				else
				{
					elementactions.Add(EntriesWriter.PositionAction.Of(posEntry, EntriesWriter.EntryElementAction.Keep, path));
				}
			}
			
			// The last recorded entry was inside the dictionary, so keys sorting after all of its
			// entries go after that entry's end.
			if (isPrevEntryPredefined)
			{
				LocationAwareXmlReader.NodePosition posLastEntryContainer = enreader.EntryPositions.Last<Pair<string, LocationAwareXmlReader.NodePosition>>().Second;
				if (posLastEntryContainer.ElementTagKind == LocationAwareXmlReader.NodePosition.ElementTagKinds.None)
				{
					posLastEntryContainer.ElementTagKind = LocationAwareXmlReader.NodePosition.ElementTagKinds.Closing;
				}
				while (nextIndexInsert < entriesSortedToInsert.Count)
				{
					elementactions.Add(EntriesWriter.PositionAction.Of(posLastEntryContainer, EntriesWriter.EntryElementAction.InsertAfter, entriesSortedToInsert[nextIndexInsert]));
					nextIndexInsert++;
				}
			}
			// Normally the merge has consumed either every new key or none at all, the latter when
			// the dictionary had no recorded entries; a partial state is reported.
			if (nextIndexInsert < entriesSortedToInsert.Count && nextIndexInsert > 0)
			{
				logger.LogAssertion(new InvalidOperationException("There're still some entries-to-insert left, but not all of them. Partial processing is unexpected (either all or none at this point)."));
			}
			// Leftover keys go to the start of the dictionary, whether that is the existing one or
			// a newly written one.
			while (nextIndexInsert < entriesSortedToInsert.Count)
			{
				entriesInsertFirstInResourceDictionary.Add(entriesSortedToInsert[nextIndexInsert]);
				nextIndexInsert++;
			}
			
			// Replay cursor into the plan, shared by both callbacks and advanced by ref inside the
			// lookup helpers.
			int nIndexInElementActions = 0;
			// Set when, with no entries to write, an element that is neither a planned entry nor a
			// resource dictionary is copied; it separates NoSignificantContent from
			// NoContentAtAll.
			bool isInsignificantContentWrittenWhenNoEntries = false;
			// These record whether each callback really ran; a callback that returns without
			// calling its delegate leaves its flag false.
			bool isInvokedReader = false;
			bool isInvokedWriter = false;
			
			// The writer callback is entered first and the source is read again inside it, so both
			// streams are open for one streaming pass.
			FCreateWriter.Invoke(delegate(XmlWriter xmlwriter)
			{
				isInvokedWriter = true;
				FCreateReader.Invoke(delegate(XmlReader xmlreaderRaw)
				{
					isInvokedReader = true;
					// The plan is keyed by LocationAwareXmlReader positions, so a plain reader is
					// wrapped to produce them.
					LocationAwareXmlReader locationAwareXmlReader = (xmlreaderRaw as LocationAwareXmlReader) ?? new LocationAwareXmlReader(xmlreaderRaw);
					// When set, the text, whitespace, comments and similar nodes that follow are
					// dropped until another kind of node arrives. This discards the old text of a
					// rewritten value and the whitespace after some deleted elements.
					bool isPendingReadNext = false;
					// Closing positions of unwrapped deleted elements whose end tags must be
					// skipped too, each mapped to whether dropping continues after that end tag.
					Dictionary<LocationAwareXmlReader.NodePosition, bool> dictionaryUnclosedEndLocations = new Dictionary<LocationAwareXmlReader.NodePosition, bool>();
					// With no dictionary in the source, a new one is opened before the first node
					// is read and receives the front keys. It is closed after the loop, so it
					// wraps everything copied.
					if (!posExistingResourceDictionary.HasValue)
					{
						EntriesWriter.Run_AllScenarios_WriteResourceDictionaryElementOpeningTag(xmlwriter);
						EntriesWriter.Run_UpdateExistingXml_WriteEntries(xmlwriter, entries, entriesInsertFirstInResourceDictionary, logger);
					}
					
					// Stops once the reader leaves the Initial or Interactive state, for instance
					// at end of input or after an error.
					while ((locationAwareXmlReader.ReadState == ReadState.Initial || locationAwareXmlReader.ReadState == ReadState.Interactive) && locationAwareXmlReader.Read())
					{
						// The flag affects only the node right after it was set; each branch below
						// re-arms it when needed.
						bool wasPendingReadNext = isPendingReadNext;
						isPendingReadNext = false;
						switch (locationAwareXmlReader.NodeType)
						{
							case XmlNodeType.Element:
							{
								EntriesWriter.EntryElementAction entryElementAction;
								string sKey;
								// Elements without a planned action, such as dictionaries and
								// other containers, are copied as Keep.
								bool isActionFound = EntriesWriter.Run_UpdateExistingXml_TryGetEntryElementAction(elementactions, locationAwareXmlReader.CurrentPositionVolatile(), ref nIndexInElementActions, out entryElementAction, out sKey, logger);
								if (!isActionFound)
								{
									entryElementAction = EntriesWriter.EntryElementAction.Keep;
								}
								switch (entryElementAction)
								{
									// Inserts are written only after the switch, at end-tag or
									// empty-element positions, so nothing is written here.
									case EntriesWriter.EntryElementAction.InsertAfter:
										break;
									case EntriesWriter.EntryElementAction.Keep:
									{
										EntriesWriter.Run_UpdateExistingXml_WriteThroughElementOpeningTag(locationAwareXmlReader, xmlwriter);
										// Inside the chosen dictionary, the front keys are written
										// right after its opening tag, before any of its original
										// children.
										if (posExistingResourceDictionary.HasValue && locationAwareXmlReader.CurrentPositionVolatile() == posExistingResourceDictionary.GetValueOrDefault())
										{
											EntriesWriter.Run_UpdateExistingXml_WriteEntries(xmlwriter, entries, entriesInsertFirstInResourceDictionary, logger);
										}
										// An empty element yields no EndElement node, so it is
										// closed here.
										if (locationAwareXmlReader.IsEmptyElement)
										{
											xmlwriter.WriteEndElement();
										}
										// BinarySearch relies on ResourceDictionaryPositions being
										// sorted; a negative result means this element is not a
										// recorded dictionary.
										if (!isActionFound && CollectionUtil.IsEmpty<KeyValuePair<string, object>>(entries) && enreader.ResourceDictionaryPositions.BinarySearch(locationAwareXmlReader.CurrentPositionVolatile()) < 0)
										{
											isInsignificantContentWrittenWhenNoEntries = true;
										}
										break;
									}
									case EntriesWriter.EntryElementAction.Delete:
									{
										// A deleted element that encloses later planned entries is
										// unwrapped rather than skipped. Its opening tag is not
										// written, its end tag is recorded to be skipped as well,
										// and its children still pass through the plan.
										if (EntriesWriter.Run_UpdateExistingXml_IsElementWithEntriesInside(elementactions, nIndexInElementActions, locationAwareXmlReader.CurrentPositionVolatile(), logger))
										{
											// An empty element can't enclose entries, so this
											// contradiction is logged and the element is left out.
											if (locationAwareXmlReader.IsEmptyElement)
											{
												logger.LogAlgorithmError(new InvalidOperationException(string.Format("The element at {0} is reported to have child entries, but it's an empty element.", locationAwareXmlReader.CurrentPositionVolatile())));
												break;
											}
											isPendingReadNext = true;
											LocationAwareXmlReader.NodePosition currentPositionSnapshot = locationAwareXmlReader.CurrentPositionSnapshot();
											currentPositionSnapshot.ElementTagKind = LocationAwareXmlReader.NodePosition.ElementTagKinds.Closing;
											// Whether dropping resumes after the skipped end tag.
											bool value = EntriesWriter.Run_UpdateExistingXml_IsElementEntrysFirstChild(elementactions, nIndexInElementActions, locationAwareXmlReader.CurrentPositionVolatile());
											dictionaryUnclosedEndLocations.Add(currentPositionSnapshot, value);
											break;
										}
										// A leaf entry is skipped with all its content by reading
										// to the EndElement at its own depth. The check after the
										// switch then sees that end tag, so inserts planned after
										// this element are still written.
										LocationAwareXmlReader.NodePosition posDeleted = locationAwareXmlReader.CurrentPositionVolatile();
										if (!locationAwareXmlReader.IsEmptyElement)
										{
											int depth = locationAwareXmlReader.Depth;
											while (locationAwareXmlReader.Read() && (locationAwareXmlReader.NodeType != XmlNodeType.EndElement || locationAwareXmlReader.Depth > depth))
											{
											}
										}
										// When the deleted element lies inside the element of the
										// preceding action, the text and whitespace after it are
										// dropped as well.
										if (EntriesWriter.Run_UpdateExistingXml_IsElementEntrysFirstChild(elementactions, nIndexInElementActions, posDeleted))
										{
											isPendingReadNext = true;
										}
										break;
									}
									case EntriesWriter.EntryElementAction.ChangeValue:
									{
										// Type id of the value the document held; it stays null
										// when the key is absent or its type is unmapped.
										SettingsStorageHelpers.StorageValueTypeId? typeIdExisting = null;
										SettingsStorageHelpers.StorageValueTypeId typeIdFound;
										if (SettingsStorageHelpers.MapTypeIds.TryGetLeftByRight(enreader.Entries.TryGetValue(sKey).IfNotNull(new Func<object, Type>(o => o.GetType())), out typeIdFound))
										{
											typeIdExisting = typeIdFound;
										}
										bool isStartElementWritten = false;
										try
										{
											SettingsStorageHelpers.StorageValueTypeId storageValueTypeId;
											object valueNew;
											
											EntriesWriter.XX_GetValueAndTypeId(sKey, entries, out storageValueTypeId, out valueNew);
											// With the same storage type the document's own prefix
											// and name are kept; otherwise the element is renamed
											// for the new type. A null existing id never equals
											// the new one.
											if (storageValueTypeId == typeIdExisting)
											{
												xmlwriter.WriteStartElement(locationAwareXmlReader.Prefix, locationAwareXmlReader.LocalName, locationAwareXmlReader.NamespaceURI);
											}
											else
											{
												xmlwriter.WriteStartElement(SettingsStorageXmlHelpers.GetXmlElementLocalNameByValueTypeId(storageValueTypeId), SettingsStorageXmlHelpers.GetXmlNamespaceUriByValueTypeId(storageValueTypeId));
											}
											isStartElementWritten = true;
											// Copies the source element's attributes onto the
											// rewritten one.
											xmlwriter.WriteAttributes(locationAwareXmlReader, false);
											// String values get xml:space preserve unless the
											// writer's current scope already preserves space.
											if (storageValueTypeId == SettingsStorageHelpers.StorageValueTypeId.String && xmlwriter.XmlSpace != XmlSpace.Preserve)
											{
												EntriesWriter.Run_AllScenarios_WriteXmlSpacePreserveAttr(xmlwriter);
											}
											// A value that can't be formatted is logged and
											// written as empty text, so the element stays well
											// formed.
											string text = "";
											try
											{
												text = EntriesWriter.X_GetEntryContent(valueNew, storageValueTypeId, logger);
											}
											catch (Exception ex)
											{
												InvalidOperationException ex2 = new InvalidOperationException(string.Format("Could not format the entry {0} value for writing.", sKey), ex);
												logger.LogOuterDataException(ex2);
											}
											xmlwriter.WriteString(text);
										}
										catch (Exception ex)
										{
											// If lookup failed before the new start tag was
											// written, the original element is copied as is, so
											// its end tag still has a matching opening tag.
											logger.LogAlgorithmError(ex);
											// Without a new start tag the original element is copied
											// as is, so its end tag still has a matching opening tag.
											if (!isStartElementWritten)
											{
												EntriesWriter.Run_UpdateExistingXml_WriteThroughElementOpeningTag(locationAwareXmlReader, xmlwriter);
											}
										}
										// An empty source element has no end tag to come, so the
										// new element is closed at once. Otherwise, once a new
										// start tag exists, the old content is dropped until the
										// source's end tag closes it.
										if (locationAwareXmlReader.IsEmptyElement)
										{
											xmlwriter.WriteEndElement();
											break;
										}
										isPendingReadNext = isStartElementWritten;
										break;
									}
									default:
										logger.LogAssertion(new InvalidOperationException(string.Format("Unexpected entry element action {0}.", entryElementAction)));
										break;
								}
								break;
							}
							// Attributes are consumed together with their opening tag, so meeting
							// one here is logged.
							case XmlNodeType.Attribute:
								logger.LogAlgorithmError(new InvalidOperationException(string.Format("Unexpected Attribute element at {0}. We're handling these on the element opening tag without letting out to the main loop.", locationAwareXmlReader.CurrentPositionSnapshot())));
								break;
							case XmlNodeType.Text:
							case XmlNodeType.CDATA:
							case XmlNodeType.EntityReference:
							case XmlNodeType.ProcessingInstruction:
							case XmlNodeType.Comment:
							case XmlNodeType.DocumentType:
							case XmlNodeType.Whitespace:
							case XmlNodeType.SignificantWhitespace:
							case XmlNodeType.XmlDeclaration:
								// Dropping stays armed across consecutive content nodes, so whole
								// runs of text and whitespace vanish.
								if (wasPendingReadNext)
								{
									isPendingReadNext = true;
								}
								else
								{
									EntriesWriter.Run_UpdateExistingXml_WriteThruSingleNode(xmlwriter, locationAwareXmlReader, logger);
								}
								break;
							// DTD declarations are not reproduced; only a warning is logged.
							case XmlNodeType.Entity:
							{
								ILoggerEx.LogExceptionSilently(logger, new WarningException("Ignoring DTD entity declaration <!ENTITY> from the original document."));
								break;
							}
							case XmlNodeType.Notation:
							{
								ILoggerEx.LogExceptionSilently(logger, new WarningException("Ignoring DTD notation declaration <!NOTATION> from the original document."));
								break;
							}
							case XmlNodeType.EndElement:
							{
								bool isPendingAfterClose;
								// This is the end tag of an unwrapped deleted element: it is
								// skipped, and dropping resumes as recorded for it.
								if (dictionaryUnclosedEndLocations.TryGetValue(locationAwareXmlReader.CurrentPositionVolatile(), out isPendingAfterClose))
								{
									dictionaryUnclosedEndLocations.Remove(locationAwareXmlReader.CurrentPositionVolatile());
									isPendingReadNext = isPendingAfterClose;
									break;
								}
								// Written in full form, so an element with no content keeps a
								// separate end tag instead of collapsing.
								xmlwriter.WriteFullEndElement();
								break;
							}
							case XmlNodeType.EndEntity:
							{
								logger.LogAlgorithmError(new WarningException(string.Format("Unexpected EndEntity node at {0}. Should be handling entities fully in the Entity case without letting their content out to the main loop.", locationAwareXmlReader.CurrentPositionSnapshot())));
								break;
							}
							case XmlNodeType.None:
							case XmlNodeType.Document:
							case XmlNodeType.DocumentFragment:
								break;
							default:
								logger.LogAlgorithmError(new WarningException(string.Format("Unexpected node type {0} at {1}.", locationAwareXmlReader.NodeType, locationAwareXmlReader.CurrentPositionSnapshot())));
								break;
						}
						// Once an element ends, at its end tag or its empty tag, every action at
						// that position is consumed. Inserts write their entry; any other action
						// is the empty element's own, already handled in the switch, and is simply
						// stepped over.
						if ((locationAwareXmlReader.NodeType == XmlNodeType.Element && locationAwareXmlReader.IsEmptyElement) || locationAwareXmlReader.NodeType == XmlNodeType.EndElement)
						{
							EntriesWriter.EntryElementAction actionAtPosition;
							string sKeyInsert;
							while (EntriesWriter.Run_UpdateExistingXml_TryGetEntryElementAction(elementactions, locationAwareXmlReader.CurrentPositionVolatile(), ref nIndexInElementActions, out actionAtPosition, out sKeyInsert, logger))
							{
								if (actionAtPosition == EntriesWriter.EntryElementAction.InsertAfter)
								{
									EntriesWriter.Run_AllScenarios_WriteEntry(xmlwriter, sKeyInsert, entries, logger);
								}
								else if (!locationAwareXmlReader.IsEmptyElement)
								{
									InvalidOperationException ex3 = new InvalidOperationException("Unexpected element action: non-insert actions are allowed on empty element tag positions only.");
									logger.LogAlgorithmError(ex3);
								}
								nIndexInElementActions++;
							}
						}
					}
					// Closes the dictionary opened before the loop.
					if (!posExistingResourceDictionary.HasValue)
					{
						xmlwriter.WriteEndElement();
					}
				});
			});
			// A callback that never ran means nothing was written through this path, so it is
			// reported and treated as no change.
			if (!isInvokedReader || !isInvokedWriter)
			{
				ILoggerEx.LogOuterDataException(logger, new InvalidOperationException(isInvokedWriter ? "Could not write the new settings file contents." : "Could not read the existing settings file contents."));
				return EntriesWriter.RunResult.NoChange;
			}

			// Identical keys and values count as no change, even though a copy was written.
			if (CollectionUtil.IsEmpty(hashsetEntriesRemoved) && CollectionUtil.IsEmpty(hashsetEntriesDeleted) && CollectionUtil.IsEmpty(hashsetEntriesChanged)) 
				return EntriesWriter.RunResult.NoChange;
			if (CollectionUtil.Any(entries)) 
				return EntriesWriter.RunResult.NewSignificantContent;
			// With no entries left, this tells whether any other content was copied.
			if (!isInsignificantContentWrittenWhenNoEntries) 
				return EntriesWriter.RunResult.NoContentAtAll;
			return EntriesWriter.RunResult.NoSignificantContent;
		}

		/// <summary>
		/// Copies the reader's current non-element node to the writer. Text is streamed in
		/// 1024-character chunks when the reader supports it, and the XML declaration is written
		/// back as a processing instruction named by the node. Element and attribute nodes are not
		/// copied and reach the assertion.
		/// </summary>
		private static void Run_UpdateExistingXml_WriteThruSingleNode(XmlWriter xmlwriter, XmlReader xmlreader, ILogger logger)
		{
			switch (xmlreader.NodeType)
			{
				case XmlNodeType.Element:
					break;
				case XmlNodeType.Attribute:
					break;
				case XmlNodeType.Text:
					if (xmlreader.CanReadValueChunk)
					{
						char[] array = new char[1024];
						int count;
						while ((count = xmlreader.ReadValueChunk(array, 0, 1024)) > 0)
						{
							xmlwriter.WriteChars(array, 0, count);
						}
						return;
					}
					xmlwriter.WriteString(xmlreader.Value);
					return;
				case XmlNodeType.CDATA:
					xmlwriter.WriteCData(xmlreader.Value);
					return;
				case XmlNodeType.EntityReference:
					xmlwriter.WriteEntityRef(xmlreader.Name);
					return;
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					xmlwriter.WriteWhitespace(xmlreader.Value);
					return;
				case XmlNodeType.ProcessingInstruction:
				case XmlNodeType.XmlDeclaration:
					xmlwriter.WriteProcessingInstruction(xmlreader.Name, xmlreader.Value);
					return;
				case XmlNodeType.Comment:
					xmlwriter.WriteComment(xmlreader.Value);
					return;
				case XmlNodeType.DocumentType:
					xmlwriter.WriteDocType(xmlreader.Name, xmlreader.GetAttribute("PUBLIC"), xmlreader.GetAttribute("SYSTEM"), xmlreader.Value);
					return;
			}
			logger.LogAssertion(new InvalidOperationException(string.Format("Unsupported node type {0} in WriteThruSingleNode.", xmlreader.NodeType)));
		}

		/// <summary>
		/// Writes the keys in the order supplied; each goes through the shared entry writer, so a
		/// bad entry is logged and omitted.
		/// </summary>
		private static void Run_UpdateExistingXml_WriteEntries([NotNull] XmlWriter xmlwriter, [NotNull] Dictionary<string, object> entries, [NotNull] IEnumerable<string> keysToWrite, ILogger logger)
		{
			if (xmlwriter == null) throw new ArgumentNullException("xmlwriter");
			if (entries == null) throw new ArgumentNullException("entries");
			if (keysToWrite == null) throw new ArgumentNullException("keysToWrite");
			foreach (string key in keysToWrite)
			{
				EntriesWriter.Run_AllScenarios_WriteEntry(xmlwriter, key, entries, logger);
			}
		}

		/// <summary>
		/// Copies an opening tag with its prefix, name, namespace and attributes, adding no default
		/// attributes; the caller must close it.
		/// </summary>
		private static void Run_UpdateExistingXml_WriteThroughElementOpeningTag(LocationAwareXmlReader xmlreader, XmlWriter xmlwriter)
		{
			xmlwriter.WriteStartElement(xmlreader.Prefix, xmlreader.LocalName, xmlreader.NamespaceURI);
			xmlwriter.WriteAttributes(xmlreader, false);
		}

		/// <summary>
		/// Tells whether the next planned action after the one at position lies inside that
		/// element, by checking that its ElementIndices start with position's. Example: position
		/// [0,2] with the next action at [0,2,0] gives true; at [0,3] or [0,2] it gives false.
		/// </summary>
		private static bool Run_UpdateExistingXml_IsElementWithEntriesInside([NotNull] List<EntriesWriter.PositionAction> elementactions, int nIndexInElementActions, LocationAwareXmlReader.NodePosition position, ILogger logger)
		{
			if (nIndexInElementActions < 0 || nIndexInElementActions > elementactions.Count)
			{
				throw new ArgumentOutOfRangeException("nIndexInElementActions", nIndexInElementActions, string.Format("Must be in the [{0:N0}..{1:N0} range.]", 0, elementactions.Count));
			}
			if (nIndexInElementActions == elementactions.Count)
			{
				return false;
			}
			// The cursor must not lag behind position; a mismatch is logged and answered with
			// false.
			if (position > elementactions[nIndexInElementActions].Position)
			{
				InvalidOperationException ex = new InvalidOperationException("The index in element actions does not agree with the requested elemenet position.");
				logger.LogAssertion(ex);
				return false;
			}
			int nIndexNext = nIndexInElementActions;
			if (position == elementactions[nIndexNext].Position)
			{
				nIndexNext++;
			}
			if (nIndexNext >= elementactions.Count)
			{
				return false;
			}
			LocationAwareXmlReader.NodePosition posNext = elementactions[nIndexNext].Position;
			if (posNext.ElementIndices.Count <= position.ElementIndices.Count)
			{
				return false;
			}
			if (!posNext.ElementIndices.Take(position.ElementIndices.Count).SequenceEqual(position.ElementIndices))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// True when position is a descendant of the action just before the cursor. A cursor equal
		/// to the list's count or to zero answers false, and a cursor lagging behind position
		/// throws instead of logging.
		/// </summary>
		private static bool Run_UpdateExistingXml_IsElementEntrysFirstChild([NotNull] List<EntriesWriter.PositionAction> elementactions, int nIndexInElementActions, LocationAwareXmlReader.NodePosition position)
		{
			if (nIndexInElementActions < 0 || nIndexInElementActions > elementactions.Count)
			{
				throw new ArgumentOutOfRangeException("nIndexInElementActions", nIndexInElementActions, string.Format("Must be in the [{0:N0}..{1:N0} range.]", 0, elementactions.Count));
			}
			if (nIndexInElementActions == elementactions.Count)
			{
				return false;
			}
			if (position > elementactions[nIndexInElementActions].Position)
			{
				InvalidOperationException ex = new InvalidOperationException("The index in element actions does not agree with the requested elemenet position.");
				throw ex;
			}
			if (nIndexInElementActions == 0)
			{
				return false;
			}
			return position.IsDescendantOf(elementactions[nIndexInElementActions - 1].Position);
		}

		/// <summary>
		/// Moves the cursor to the first action not before currentpos and returns that action when
		/// its position matches exactly; otherwise it gives Keep and a null key.
		/// </summary>
		private static bool Run_UpdateExistingXml_TryGetEntryElementAction([NotNull] List<EntriesWriter.PositionAction> elementactions, LocationAwareXmlReader.NodePosition currentpos, ref int nIndexInElementActions, out EntriesWriter.EntryElementAction action, out string sKey, ILogger logger)
		{
			if (EntriesWriter.Run_UpdateExistingXml_TryGetEntryElementAction_TryGetEntryElementAction_Index(elementactions, currentpos, ref nIndexInElementActions, logger))
			{
				action = elementactions[nIndexInElementActions].Action;
				sKey = elementactions[nIndexInElementActions].Key;
				return true;
			}
			action = EntriesWriter.EntryElementAction.Keep;
			sKey = null;
			return false;
		}

		/// <summary>
		/// The cursor only moves forward; a position before the previous action is rejected with an
		/// assertion. Passing one action is normal once an element's end tag is reached, but
		/// passing more means actions were never applied. Example: cursor 3, actions 3 and 4 before
		/// currentpos, action 5 equal: the cursor becomes 5, returns true and logs the skip.
		/// </summary>
		private static bool Run_UpdateExistingXml_TryGetEntryElementAction_TryGetEntryElementAction_Index([NotNull] List<EntriesWriter.PositionAction> elementactions, LocationAwareXmlReader.NodePosition currentpos, ref int nIndexInElementActions, ILogger logger)
		{
			if (nIndexInElementActions < 0 || nIndexInElementActions > elementactions.Count)
			{
				throw new ArgumentOutOfRangeException("nIndexInElementActions", nIndexInElementActions, string.Format("Must be in the [{0:N0}..{1:N0} range.]", 0, elementactions.Count));
			}
			if (nIndexInElementActions == elementactions.Count)
			{
				return false;
			}
			if (nIndexInElementActions > 0)
			{
				LocationAwareXmlReader.NodePosition posPrev = elementactions[nIndexInElementActions - 1].Position;
				if (nIndexInElementActions > 0 && currentpos < posPrev)
				{
					ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException("currentpos", currentpos, "The current position goes before the previously-used position. Only forward-moving positions are supported.");
					logger.LogAssertion(ex);
					return false;
				}
			}
			int nIndexStart = nIndexInElementActions;
			while (nIndexInElementActions < elementactions.Count && currentpos > elementactions[nIndexInElementActions].Position)
			{
				nIndexInElementActions++;
			}
			bool result;
			if (nIndexInElementActions >= elementactions.Count)
			{
				result = false;
			}
			else
			{
				result = (currentpos == elementactions[nIndexInElementActions].Position);
			}
			int nSkipped = nIndexInElementActions - nIndexStart;
			if (nSkipped > 1)
			{
				InvalidOperationException ex2 = new InvalidOperationException("Some entry position-actions were skipped while looking for the current position in the actions list.");
				logger.LogAlgorithmError(ex2);
			}
			return result;
		}

		/// <summary>
		/// Runs EntriesReader over the existing source to collect its entries and their positions.
		/// Any exception is logged to the writing logger and yields null, so the caller falls back
		/// to writing from scratch.
		/// </summary>
		[CanBeNull]
		private static EntriesReader Run_ReadExistingXmlForPositions([NotNull] Action<Action<XmlReader>> FCreateReader, [NotNull] ILogger loggerForReading, [NotNull] ILogger loggerForWriting)
		{
			EntriesReader entreader = null;
			try
			{
				FCreateReader(delegate(XmlReader xmlreader)
				{
					if (xmlreader != null)
					{
						entreader = new EntriesReader(loggerForReading).Run(xmlreader, EntriesReader.EntryPositionsFlag.Record);
					}
				});
				return entreader;
			}
			catch (Exception ex)
			{
				ILoggerEx.LogForeignException(loggerForWriting, new InvalidOperationException("Failed to read the previously existing settings storage XML stream. Entries will be written from scratch.", ex));
				return null;
			}
		}

		/// <summary>
		/// Writes a new dictionary holding every entry in the dictionary's enumeration order, not
		/// in the sorted order used when inserting into an existing document.
		/// </summary>
		private static EntriesWriter.RunResult Run_WriteFromScratch([NotNull] Dictionary<string, object> entries, [NotNull] Action<Action<XmlWriter>> FCreateWriter, ILogger logger)
		{
			FCreateWriter(delegate(XmlWriter xmlwriter)
			{
				EntriesWriter.Run_AllScenarios_WriteResourceDictionaryElementOpeningTag(xmlwriter);
				foreach (string key in entries.Keys)
				{
					EntriesWriter.Run_AllScenarios_WriteEntry(xmlwriter, key, entries, logger);
				}
				xmlwriter.WriteEndElement();
			});
			if (!CollectionUtil.IsEmpty(entries))
			{
				return EntriesWriter.RunResult.NewSignificantContent;
			}
			return EntriesWriter.RunResult.NoContentAtAll;
		}

		/// <summary>
		/// The xml prefix is bound by the XML namespace rules themselves, so no namespace URI is
		/// passed.
		/// </summary>
		private static void Run_AllScenarios_WriteXmlSpacePreserveAttr(XmlWriter xmlwriter)
		{
			xmlwriter.WriteAttributeString("xml", "space", null, "preserve");
		}

		/// <summary>
		/// Opens the root ResourceDictionary element in the WPF presentation namespace and declares
		/// xml:space preserve plus the x, s and ss prefixes. The Key attribute of each entry uses
		/// the same namespace as x.
		/// </summary>
		private static void Run_AllScenarios_WriteResourceDictionaryElementOpeningTag(XmlWriter xmlwriter)
		{
			xmlwriter.WriteStartElement("wpf", typeof(ResourceDictionary).Name, "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
			EntriesWriter.Run_AllScenarios_WriteXmlSpacePreserveAttr(xmlwriter);
			xmlwriter.WriteAttributeString("xmlns", "x", null, "http://schemas.microsoft.com/winfx/2006/xaml");
			xmlwriter.WriteAttributeString("xmlns", "s", null, "clr-namespace:System;assembly=mscorlib");
			xmlwriter.WriteAttributeString("xmlns", "ss", null, "urn:shemas-jetbrains-com:settings-storage-xaml");
		}

		/// <summary>
		/// Writes one entry on its own line, preceded by a newline and a tab. A missing key, null
		/// value or unsupported type fails before anything is written, so the entry is logged and
		/// omitted. Once the start tag exists, finally always closes it, and a formatting failure
		/// leaves the element empty.
		/// </summary>
		private static void Run_AllScenarios_WriteEntry([NotNull] XmlWriter xmlwriter, [NotNull] string sKey, [NotNull] Dictionary<string, object> entries, ILogger logger)
		{
			if (xmlwriter == null) throw new ArgumentNullException("xmlwriter");
			if (entries == null) throw new ArgumentNullException("entries");
			object valueToWrite = null;
			try
			{
				if (sKey == null) throw new ArgumentNullException("sKey");
				SettingsStorageHelpers.StorageValueTypeId typeId;
				EntriesWriter.XX_GetValueAndTypeId(sKey, entries, out typeId, out valueToWrite);
				xmlwriter.WriteWhitespace("\n\t");
				xmlwriter.WriteStartElement(SettingsStorageXmlHelpers.GetXmlElementLocalNameByValueTypeId(typeId), SettingsStorageXmlHelpers.GetXmlNamespaceUriByValueTypeId(typeId));
				try
				{
					xmlwriter.WriteAttributeString("Key", "http://schemas.microsoft.com/winfx/2006/xaml", sKey);
					if (typeId == SettingsStorageHelpers.StorageValueTypeId.String && xmlwriter.XmlSpace != XmlSpace.Preserve)
					{
						EntriesWriter.Run_AllScenarios_WriteXmlSpacePreserveAttr(xmlwriter);
					}
					try
					{
						xmlwriter.WriteString(EntriesWriter.X_GetEntryContent(valueToWrite, typeId, logger));
					}
					catch (Exception ex)
					{
						logger.LogAlgorithmError(ex);
					}
				}
				finally
				{
					xmlwriter.WriteEndElement();
				}
			}
			catch (Exception ex2)
			{
				InvalidOperationException ex3 = new InvalidOperationException(string.Format("Error writing entry {0}.", sKey.QuoteIfNeeded()), ex2);
				logger.LogOuterDataException(ex3);
			}
		}

		/// <summary>
		/// Fetches the value and maps its runtime type to a storage type id. It throws for a
		/// missing key, a null value or an unmapped type, and its callers catch and log these.
		/// </summary>
		private static void XX_GetValueAndTypeId([NotNull] string key, [NotNull] IDictionary<string, object> entries, out SettingsStorageHelpers.StorageValueTypeId typeid, [NotNull] out object value)
		{
			if (key == null) throw new ArgumentNullException("key");
			if (entries == null) throw new ArgumentNullException("entries");
			if (!entries.TryGetValue(key, out value))
			{
				InvalidOperationException ex = new InvalidOperationException(string.Format("Trying to get Type ID of a nonexistent entry {0}.", key.QuoteIfNeeded()));
				throw ex;
			}
			if (value == null)
			{
				InvalidOperationException ex2 = new InvalidOperationException(string.Format("The value of entry {0} is NULL.", key.QuoteIfNeeded()));
				throw ex2;
			}
			Type type = value.GetType();
			if (!SettingsStorageHelpers.MapTypeIds.TryGetLeftByRight(type, out typeid))
			{
				InvalidOperationException ex3 = new InvalidOperationException(string.Format("The value of entry {0} is of an unsupported type {1}.", key.QuoteIfNeeded(), type.Name.QuoteIfNeeded()));
				throw ex3;
			}
		}

		/// <summary>
		/// Formats a value as element text with invariant culture: booleans as True or False,
		/// integers as long, floats in round-trip R format, strings unchanged, and blobs as Base64
		/// broken every 76 characters. The casts unbox, so an Integer value must be a boxed long
		/// exactly, or an InvalidCastException reaches the caller.
		/// </summary>
		private static string X_GetEntryContent([NotNull] object value, SettingsStorageHelpers.StorageValueTypeId typeid, ILogger logger)
		{
			if (value == null) throw new ArgumentNullException("value");
			switch (typeid)
			{
				case SettingsStorageHelpers.StorageValueTypeId.Boolean:
					if (!(bool)value)
					{
						return "False";
					}
					return "True";
				case SettingsStorageHelpers.StorageValueTypeId.Integer:
					return ((long)value).ToString("G", CultureInfo.InvariantCulture);
				case SettingsStorageHelpers.StorageValueTypeId.Floating:
					return ((double)value).ToString("R", CultureInfo.InvariantCulture);
				case SettingsStorageHelpers.StorageValueTypeId.String:
					return (string)value;
				case SettingsStorageHelpers.StorageValueTypeId.Blob:
					return Convert.ToBase64String((byte[])value, Base64FormattingOptions.InsertLineBreaks);
				default:
					ArgumentOutOfRangeException ex = new ArgumentOutOfRangeException("typeid", value, "Unknown type ID.");
					logger.LogAlgorithmError(ex);
					throw ex;
			}
		}
	}
}
