/*
 * Declares a catalog of icon identifiers as nested sealed classes, one per icon, each deriving
 * from CompiledIconClass and carrying an attribute. Every nested class has a static Id built from
 * the same three values its attribute receives: a resource path string shared by all entries, an
 * integer, and a name equal to the class name. Callers reach an icon through its type, as in
 * CommonThemedIcons.Close.Id, without creating an instance. The 35 nested classes use the integers
 * 0 through 34, each once, and are declared in order of name ignoring case, not in order of
 * number.
 */
namespace JetBrains.UI.Resources {
    using JetBrains.UI.Icons.CompiledIcons;
    using JetBrains.UI.Icons;

    /// <summary>
    /// Sealed, with an empty public constructor and no fields or methods of its own; every member
    /// is a nested icon class, so the outer name serves only to group them, and an instance of it
    /// has nothing to read.
    /// </summary>
    public sealed class CommonThemedIcons {
        public CommonThemedIcons() { }

        /// <summary>
        /// Despite the shared name, this attribute is not the base class: CompiledIconClass neither
        /// derives from Attribute nor has a three-argument constructor, so C# binds the bracket to
        /// a type named CompiledIconClassAttribute. It records the path, number and name as
        /// metadata that reflection can read from the type, while Id below carries the same values
        /// at run time.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 29, "Bulb")]
        public sealed class Bulb : CompiledIconClass {
            /// <summary>
            /// Every nested class has this empty public constructor, which only chains to the
            /// protected constructor of the abstract base, so the nested classes can be
            /// instantiated even though CompiledIconClass itself cannot.
            /// </summary>
            public Bulb() { }
            /// <summary>
            /// The field is typed IconId but holds a CompiledIconId, which compiles only because
            /// CompiledIconId converts to IconId. With no static constructor, the runtime may run
            /// this initializer at any point up to the first read of Id, and each nested class
            /// initializes its own field, so reading Bulb.Id does not require Close.Id to exist.
            /// </summary>
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 29, "Bulb"); 
        }
        /// <summary>
        /// Close takes 25 while Bulb, declared before it, takes 29: numbers do not follow
        /// declaration order, so a new entry cannot take its number from its position in the list.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 25, "Close")]
        public sealed class Close : CompiledIconClass {
            public Close() { }
            /// <summary>
            /// As in every entry, the path, number and name here must match the attribute above
            /// character for character, since the two are written separately and nothing in this
            /// code ties them together.
            /// </summary>
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 25, "Close"); 
        }
        /// <summary>
        /// CollapseAll takes 33 and ExpandAll, further down, takes 31; names that read as a pair do
        /// not get adjacent or ordered numbers, so neither number can be derived from the other.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 33, "CollapseAll")]
        public sealed class CollapseAll : CompiledIconClass {
            public CollapseAll() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 33, "CollapseAll"); 
        }
        /// <summary>
        /// The size suffix is kept in the name string, so the name passed on is the full
        /// ColorSelection16x16, identical to the class name, not a shortened form.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 13, "ColorSelection16x16")]
        public sealed class ColorSelection16x16 : CompiledIconClass {
            public ColorSelection16x16() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 13, "ColorSelection16x16"); 
        }
        /// <summary>
        /// Copy16x16 has 27 and Paste16x16 has 30; the 16x16 suffix appears in only three names,
        /// ColorSelection16x16, Copy16x16 and Paste16x16, and in each it stays unchanged in the
        /// name string.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 27, "Copy16x16")]
        public sealed class Copy16x16 : CompiledIconClass {
            public Copy16x16() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 27, "Copy16x16"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 10, "Create")]
        public sealed class Create : CompiledIconClass {
            public Create() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 10, "Create"); 
        }
        /// <summary>
        /// Delete (22) and Remove (16, further down) are separate entries with separate numbers, so
        /// code that picks one by type gets an Id built from different arguments than the other.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 22, "Delete")]
        public sealed class Delete : CompiledIconClass {
            public Delete() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 22, "Delete"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 7, "Down")]
        public sealed class Down : CompiledIconClass {
            public Down() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 7, "Down"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 17, "DropDown")]
        public sealed class DropDown : CompiledIconClass {
            public DropDown() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 17, "DropDown"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 8, "Duplicate")]
        public sealed class Duplicate : CompiledIconClass {
            public Duplicate() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 8, "Duplicate"); 
        }
        /// <summary>
        /// Edit has number 0, the smallest in the set, yet sits in the middle of the list, because
        /// placement follows the names and not the numbers.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 0, "Edit")]
        public sealed class Edit : CompiledIconClass {
            public Edit() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 0, "Edit"); 
        }
        /// <summary>
        /// Edit0 is a separate entry from Edit: the class name, the name string and the number (19
        /// against 0) all differ, so the two Ids are built from different arguments.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 19, "Edit0")]
        public sealed class Edit0 : CompiledIconClass {
            public Edit0() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 19, "Edit0"); 
        }
        /// <summary>
        /// Error, ErrorLarge, ErrorOff, ErrorOn and ErrorRead share a prefix but are unrelated
        /// types in this code; each derives directly from CompiledIconClass and has its own number
        /// (15, 23, 11, 24 and 21).
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 15, "Error")]
        public sealed class Error : CompiledIconClass {
            public Error() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 15, "Error"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 23, "ErrorLarge")]
        public sealed class ErrorLarge : CompiledIconClass {
            public ErrorLarge() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 23, "ErrorLarge"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 11, "ErrorOff")]
        public sealed class ErrorOff : CompiledIconClass {
            public ErrorOff() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 11, "ErrorOff"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 24, "ErrorOn")]
        public sealed class ErrorOn : CompiledIconClass {
            public ErrorOn() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 24, "ErrorOn"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 21, "ErrorRead")]
        public sealed class ErrorRead : CompiledIconClass {
            public ErrorRead() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 21, "ErrorRead"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 3, "Expand")]
        public sealed class Expand : CompiledIconClass {
            public Expand() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 3, "Expand"); 
        }
        /// <summary>
        /// ExpandableMenuItemTailGlyph comes before ExpandAll because the order ignores case:
        /// lowercased, expandab sorts before expandal, whereas an ordinal comparison would put the
        /// capital A of ExpandAll first.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 2, "ExpandableMenuItemTailGlyph")]
        public sealed class ExpandableMenuItemTailGlyph : CompiledIconClass {
            public ExpandableMenuItemTailGlyph() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 2, "ExpandableMenuItemTailGlyph"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 31, "ExpandAll")]
        public sealed class ExpandAll : CompiledIconClass {
            public ExpandAll() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 31, "ExpandAll"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 26, "Filter")]
        public sealed class Filter : CompiledIconClass {
            public Filter() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 26, "Filter"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 12, "Hourglass")]
        public sealed class Hourglass : CompiledIconClass {
            public Hourglass() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 12, "Hourglass"); 
        }
        /// <summary>
        /// Left has number 34, the largest; with 35 nested classes and numbers running 0 through 34
        /// without a gap, 35 is the lowest number not yet taken.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 34, "Left")]
        public sealed class Left : CompiledIconClass {
            public Left() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 34, "Left"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 6, "Lock")]
        public sealed class Lock : CompiledIconClass {
            public Lock() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 6, "Lock"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 4, "MenuItemCheck")]
        public sealed class MenuItemCheck : CompiledIconClass {
            public MenuItemCheck() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 4, "MenuItemCheck"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 30, "Paste16x16")]
        public sealed class Paste16x16 : CompiledIconClass {
            public Paste16x16() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 30, "Paste16x16"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 28, "Pin")]
        public sealed class Pin : CompiledIconClass {
            public Pin() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 28, "Pin"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 9, "QuickSearch")]
        public sealed class QuickSearch : CompiledIconClass {
            public QuickSearch() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 9, "QuickSearch"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 14, "Refresh")]
        public sealed class Refresh : CompiledIconClass {
            public Refresh() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 14, "Refresh"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 16, "Remove")]
        public sealed class Remove : CompiledIconClass {
            public Remove() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 16, "Remove"); 
        }
        /// <summary>
        /// Right takes 5 while Left takes 34, and Down and Up take 7 and 32, so the four direction
        /// names are spread across the range rather than grouped.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 5, "Right")]
        public sealed class Right : CompiledIconClass {
            public Right() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 5, "Right"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 20, "Success")]
        public sealed class Success : CompiledIconClass {
            public Success() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 20, "Success"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 32, "Up")]
        public sealed class Up : CompiledIconClass {
            public Up() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 32, "Up"); 
        }
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 18, "Warning")]
        public sealed class Warning : CompiledIconClass {
            public Warning() { }
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 18, "Warning"); 
        }
        /// <summary>
        /// Warning5 ends the list with number 1, while Warning just before it has 18; the digit in
        /// the name is part of the name string only and does not match the number passed.
        /// </summary>
        [CompiledIconClass(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 1, "Warning5")]
        public sealed class Warning5 : CompiledIconClass {
            public Warning5() { }
            /// <summary>
            /// Like every Id here, this one is read through the nested type name, as
            /// CommonThemedIcons.Warning5.Id, with no instance of either class needed.
            /// </summary>
            public static IconId Id = new CompiledIconId(@"JetBrains.Platform.SyneLio.UI;component/resources/CommonThemedIcons/ThemedIcons.Common.Generated.Xaml", 1, "Warning5"); 
        }
    }
}
