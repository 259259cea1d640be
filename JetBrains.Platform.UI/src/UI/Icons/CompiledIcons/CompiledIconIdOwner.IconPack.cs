/*
 * Loads one themed icon pack on first use and serves its images by index. The pack's XAML resource
 * dictionary is read into one array of theme variants per expected icon ID. Drawings are grouped
 * by their automation Name, and each is tagged with its ItemType theme hint. Whichever thread asks
 * first builds the arrays, which are then published once through a compare-exchange so that
 * lookups from any thread read them without locks. Load failures are logged and replaced by a
 * placeholder slot, so every expected index ends up with a non-empty variant list.
 */
namespace JetBrains.UI.Icons.CompiledIcons
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using JetBrains.Annotations;
    using JetBrains.DataFlow;
    using JetBrains.Extension;
    using JetBrains.UI.Application;
    using JetBrains.UI.Avalon;
    using JetBrains.Util;
    using JetBrains.Util.Concurrency;
    using Icons = System.Windows.Controls;
    using Avalon = JetBrains.UI.Avalon;

    public partial class CompiledIconIdOwner
    {
        /// <summary>
        /// Holds one pack's identity and expected icon names, and caches its variant arrays after
        /// the first load attempt, whether that load succeeded or not.
        /// </summary>
        internal class IconPack
        {
            /// <summary>
            /// An identity with an empty value is rejected because that value becomes the relative
            /// resource URI. The expected names decide how many slots the pack has and the order in
            /// which the dictionary's icon groups must appear.
            /// </summary>
            public IconPack([NotNull] CompiledIconPackIdentity packidentity, object[] iconnames, [NotNull] ILogger logger)
            {
                if (logger == null)
                    throw new System.ArgumentNullException("logger");
                if (packidentity.Value.IsEmpty())
                    throw new System.ArgumentNullException("packidentity");
                this.PackIdentity = packidentity;
                myIconNames = iconnames;
                myLogger = logger;
            }

            /// <summary>
            /// Resolves one icon. The first theme aspect, taken in the theme's own order, that
            /// matches any variant's hint wins; if no aspect matches, the first variant is used.
            /// Errors go to onerror and yield null instead of throwing. For example, aspects [Dark,
            /// Gray] against variants [Color, Gray]: Dark matches nothing, so Gray picks the second
            /// variant.
            /// </summary>
            [CanBeNull]
            public ImageSource TryGetImage(int index, [NotNull] IconTheme theme, [NotNull] OnError onerror)
            {
                if (onerror == null)
                    throw new System.ArgumentNullException("onerror");

                //// THREAD: can be called from any thread, read from shared data, published with barriers.
                //
                // Reading a field from the reference is an atomic operation, no need for a barrier.
                var themedrawings = this.myThemeDrawings ?? EnsureLoaded();

                // EnsureLoaded is declared non-null and substitutes placeholders itself, so this
                // branch only reports through onerror if that contract is broken.
                if (themedrawings == null)
                {
                    var exception = new System.InvalidOperationException("Unexpected NULL drawings list.");
                    onerror.Handle(exception);
                    return null;
                }

                // The index comes from the icon ID and must fall within the slots built from the
                // expected names list.
                if (index < 0 || index >= themedrawings.Length)
                {
                    var exception = new System.ArgumentOutOfRangeException("index", index, "Index is out of range.");
                    onerror.Handle(exception);
                    return null;
                }

                var drawings = themedrawings[index];
                Drawing docomposite = null;
                for (var iAspect = 0; iAspect < theme.Aspects.Length && docomposite == null; iAspect++)
                {
                    var sTheme = theme.Aspects[iAspect].AspectValue;
                    for (var iiDrawing = 0; iiDrawing < drawings.Length && docomposite == null; iiDrawing++)
                        if (drawings[iiDrawing].Theme.Value == sTheme)
                            docomposite = drawings[iiDrawing].Drawing;
                }

                // ReadFromDictionary never stores an empty variant array, so index 0 exists; it
                // may be the placeholder, whose hint is null.
                if (docomposite == null)
                    docomposite = drawings[0].Drawing;

                // Bitmap variants carry their encoded pixels separately and are decoded again on
                // every call. Vector drawings are wrapped in a DrawingImage and frozen.
                if (docomposite is ImageDrawing)
                {
                    // ReSharper disable once PossibleNullReferenceException
                    return DecodeBitmap(docomposite as ImageDrawing, onerror);
                }

                return new DrawingImage(docomposite).Freezed();
            }

            /// <summary>
            /// Converts the dictionary into one variant array per expected ID. Entries with
            /// non-string keys or non-Drawing values are logged and dropped, and the rest are
            /// sorted by key using ordinal comparison. Consecutive entries with the same automation
            /// Name form one group, and groups are assigned to slots 0, 1, 2 in sorted order. Keys
            /// must therefore sort so that each icon's entries are adjacent and icons follow the
            /// order of expectedids.
            /// </summary>
            [NotNull]
            internal static ThemeDrawing[][] ReadFromDictionary([NotNull] ResourceDictionary dictionary, [NotNull] object[] expectedids)
            {
                if (dictionary == null)
                    throw new System.ArgumentNullException("dictionary");
                if (expectedids == null)
                    throw new System.ArgumentNullException("expectedids");
                var result = new ThemeDrawing[expectedids.Length][];

                // The list is an intermediary and to junk on the loop.
                var allnamed = new List<DictionaryEntry>(dictionary.Count);
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (!(entry.Key is string))
                        Logger.LogException(
                            new System.InvalidOperationException(
                                "The icons resource dictionary entry key is expected to be a string not {0}.".FormatEx(entry.Key != null ? entry.Key.GetType().Name : "<NULL>")));
                    else if (!(entry.Value is Drawing))
                        Logger.LogException(
                            new System.InvalidOperationException(
                                "The icons resource dictionary value at key {0} is expected to be a drawing not {1}.".FormatEx(entry.Key, entry.Value != null ? entry.Value.GetType().Name : "<NULL>")));
                    else
                        allnamed.Add(entry);
                }

                allnamed.Sort(myFSortByKey);

                var iFilled = 0;
                string sCollectingId = null;
                var nCollectingSinceIndex = -1;
                // The extra pass, with sId set to null, flushes the last open group. For example,
                // with keys sorted as A.Color, A.Gray, B.Color and Names A, A, B: entry 2 closes
                // group A (entries 0..1) into slot 0 and opens B, and the extra pass 3 closes B
                // into slot 1.
                for (var iiEntry = 0; iiEntry < allnamed.Count + 1 /* cover the last one. */; iiEntry++)
                    try
                    {
                        string sId;
                        if (iiEntry < allnamed.Count)
                        {
                            // Group by automation name.
                            sId = AutomationProperties.GetName((Drawing)allnamed[iiEntry].Value);
                            if (sId.IsEmpty())
                            {
                                Logger.LogException(
                                    new System.InvalidOperationException(
                                        "The icons resource dictionary value at key {0} is expected to have AutomationProperties::NameProperty defined.".FormatEx(allnamed[iiEntry].Key)));
                                // Removing the unnamed entry and stepping the index back makes the
                                // loop revisit the same position, which now holds the next entry.
                                // This keeps the current group's index range contiguous, and the
                                // loop bound shrinks with the list.
                                allnamed.RemoveAt(iiEntry--);

                                continue;
                            }
                        }
                        else
                            sId = null;

                        // Accumulate all of the imageitems of the group.
                        if (sCollectingId != null && sCollectingId != sId)
                        {
                            // A name mismatch is only logged; the group still goes into the next
                            // slot.
                            if (!string.Equals(sCollectingId, (string)expectedids[iFilled], StringComparison.Ordinal))
                            {
                                var ex1 = new Assertion.AssertionException("The icon IDs must be laid out in the exact same order as the names listing in the attribute.");
                                Logger.LogException(ex1);
                            }

                            if (nCollectingSinceIndex < 0)
                                Logger.LogException(new Assertion.AssertionException("nCollectingSinceIndex must be valid if sCollectingId is not NULL."));
                            else
                            {
                                // The number of collected.
                                var nCollectedCount = iiEntry - nCollectingSinceIndex;
                                // Holds one variant per entry in the half-open range from the
                                // group's start to the current entry.
                                var drawings = new ThemeDrawing[nCollectedCount];
                                var has_errors = false;
                                for (var ii = nCollectingSinceIndex; ii < iiEntry; ii++)
                                {
                                    var drawing = (Drawing)allnamed[ii].Value;
                                    var sTheme = AutomationProperties.GetItemType(drawing);
                                    // An entry without an ItemType theme hint leaves a null hole,
                                    // which is compacted below.
                                    if (sTheme.IsEmpty())
                                    {
                                        has_errors = true;
                                        Logger.LogException(
                                            new System.InvalidOperationException(
                                                "The icons resource dictionary value at key {0} with IconId {1} is expected to have AutomationProperties::ItemTypeProperty defined."
                                                    .FormatEx(allnamed[ii].Key, sCollectingId.QuoteIfNeeded())));
                                        continue;
                                    }

                                    drawings[ii - nCollectingSinceIndex] = new ThemeDrawing(new ThemeHintString(sTheme), drawing);
                                }

                                if (has_errors)
                                    drawings = drawings.WhereNotNull().ToArray();

                                // A group whose entries all lacked hints gets the shared
                                // placeholder slot instead of an empty array.
                                if (drawings.Length <= 0)
                                {
                                    Logger.LogException(
                                        new System.InvalidOperationException("The icon with ID {0} has no valid theme images. Adding a placeholder image as the default theme.".FormatEx(sCollectingId)));
                                    drawings = myDummyIconSlot;
                                }

                                result[iFilled++] = drawings;
                            }

                            // Resetting lets the check below open the new group at the current
                            // entry; on the final pass sId is null, so nothing is opened.
                            sCollectingId = null;
                        }

                        if (sCollectingId == null)
                        {
                            sCollectingId = sId;
                            nCollectingSinceIndex = iiEntry;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failure for one entry or group is logged, and the loop continues with
                        // the next one.
                        var ex1 = new System.InvalidOperationException("Failed to process themed icon image.", ex);
                        Logger.LogException(ex1);
                    }

                // On a count mismatch, every unfilled slot gets the placeholder, so callers never
                // receive a null variant array.
                if (iFilled != expectedids.Length)
                {
                    var ex1 = new System.InvalidOperationException("The number of icons loaded from the ResourceDictionary does not match the expected number of icons.");
                    Logger.LogException(ex1);
                    for (var i = 0; i < result.Length; i++)
                        if (result[i] == null)
                            result[i] = myDummyIconSlot;
                }

                return result;
            }

            /// <summary>
            /// Pairs a drawing with the theme hint string that TryGetImage matches against theme
            /// aspect values.
            /// </summary>
            internal class ThemeDrawing
            {
                public ThemeDrawing([NotNull] ThemeHintString theme, [NotNull] Drawing drawing)
                {
                    if (theme == null)
                        throw new System.ArgumentNullException("theme");
                    if (drawing == null)
                        throw new System.ArgumentNullException("drawing");
                    this.Theme = theme;
                    this.Drawing = drawing;
                }

                [NotNull]
                public readonly Drawing Drawing;

                [NotNull]
                public readonly ThemeHintString Theme;
            }

            /// <summary>
            /// A single placeholder variant with a null hint; this same array instance fills every
            /// slot that cannot be loaded.
            /// </summary>
            private static readonly ThemeDrawing[] myDummyIconSlot = new[] { new ThemeDrawing(new ThemeHintString(null), IconPlaceholder.IconPlaceholderAvalon.Drawing) };

            /// <summary>
            /// Ordinal key order decides both how entries group and which slot each group lands in.
            /// </summary>
            [NotNull]
            private static readonly Comparison<DictionaryEntry> myFSortByKey = delegate(DictionaryEntry α, DictionaryEntry β)
                {
                    return string.Compare(α.Key as string, β.Key as string, StringComparison.Ordinal);
                };

            /// <summary>
            /// Key selector the owner uses to binary-search packs sorted by identity string.
            /// </summary>
            internal static readonly System.Func<IconPack, string> myFGetResName = pack => pack.PackIdentity.Value;

            /// <summary>
            /// Expected icon names in slot order; its length also sizes the placeholder fill when
            /// loading fails.
            /// </summary>
            private readonly object[] myIconNames;

            private readonly ILogger myLogger;

            /// <summary>
            /// Null until the first load, then set once by compare-exchange against null and never
            /// replaced.
            /// </summary>
            private ThemeDrawing[][] myThemeDrawings;

            [NotNull]
            public readonly CompiledIconPackIdentity PackIdentity;

            /// <summary>
            /// Loads the pack on first demand. Several threads may load at the same time; the
            /// compare-exchange keeps the first array published, and every caller returns that one,
            /// discarding its own result.
            /// </summary>
            [NotNull]
            private ThemeDrawing[][] EnsureLoaded()
            {
                // THREAD: can be called from any thread, read from shared data, published with barriers.
                var result = this.myThemeDrawings;
                if (result != null)
                    return result;

                ThemeDrawing[][] loaded = null;
                try
                {
                    // The identity string is used as a relative component URI. If the loaded
                    // component is not a ResourceDictionary, the cast throws and is caught below.
                    var dictionary = (ResourceDictionary)System.Windows.Application.LoadComponent(new System.Uri(this.PackIdentity.Value, System.UriKind.Relative));
                    loaded = ReadFromDictionary(dictionary, myIconNames);
                }
                catch (System.Exception ex)
                {
                    // Logged as an assertion; the null result then triggers the placeholder fill.
                    myLogger.LogAssertion(
                        new LoggerException("The icon pack {0} could not be loaded.".FormatEx(this.PackIdentity.ToString().QuoteIfNeeded()), ex));
                }

                if (loaded == null)
                {
                    // Does not rethrow.
                    // Publish this dummy icon slot images for each of the expected so that the caller doesn't need to handle NULL.
                    // This is in this case where the icon pack could not be found for any reason.
                    loaded = new ThemeDrawing[myIconNames.Length][];
                    for (var i = myIconNames.Length - 1; i >= 0; i--)
                        loaded[i] = myDummyIconSlot;
                }

                return Interlocked.CompareExchange(ref this.myThemeDrawings, loaded, null) ?? loaded;
            }

            /// <summary>
            /// Reassembles a bitmap stored in the drawing's ToolTip property as an array of base64
            /// strings. Each string is decoded and appended in order, and the whole stream is then
            /// decoded as one image frame. A missing or non-array value is reported through onerror
            /// and yields null.
            /// </summary>
            [CanBeNull]
            private static ImageSource DecodeBitmap(ImageDrawing imagedrawing, OnError onerror)
            {
                var framebase64data = Icons.ToolTipService.GetToolTip(imagedrawing) as string[];
                if (framebase64data == null)
                {
                    onerror.Handle(
                        new System.InvalidOperationException(
                            "The ImageDrawing is currently expected to have its content assigned to the ToolTipProperty."));
                    return null;
                }

                using (var decodestream = new JetBrains.Util.dataStructures.ChunkedMemoryStream())
                {

                    for (int part = 0; part < framebase64data.Length; part++)
                        decodestream.Write(System.Convert.FromBase64String(framebase64data[part]));

                    decodestream.Rewind();
                    // The frame is decoded at once, so it stays usable after the stream is
                    // disposed, and frozen so it can be shared across threads.
                    return BitmapFrame.Create(decodestream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Freezed();
                }
            }
        }
    }
}
