/*
 * Represents a settings key path as a list of components and converts between it and '/'-separated
 * text. Parse slices the input without copying: every component references the whole source string
 * through a ContentSubstring. ParseInterned and Intern replace components with instances from a
 * ChunkHashSet, normalized by KeyPathComponent.AsNormalized. Equality, hashing, ordering and
 * StartsWith compare component by component. Equality and ordering keep a null list distinct from
 * an empty one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
// ReSharper disable InconsistentNaming

namespace JetBrains.Application.Settings.Storage {
  public struct KeyPathComponents : System.IComparable<KeyPathComponents>, IEquatable<KeyPathComponents> {
    /// <summary>
    /// Null in a default-constructed value. Most members treat null as having no components.
    /// </summary>
    [CanBeNull] public IList<KeyPathComponent> Components;

    public static readonly char PathSeparatorChar = '/';

    public static readonly string PathSeparatorString = "/";

    /// <summary>
    /// AsNormalized moves a leading '=' of a component into its prefix character.
    /// </summary>
    internal static readonly char WellKnownPrefixChar = '=';

    public KeyPathComponents([NotNull] IList<KeyPathComponent> components) {
      if (components == null) throw new ArgumentNullException("components");
      Components = components;
    }

    [NotNull]
    public static KeyPathComponents Parse([NotNull] string s) {
      if (s == null) throw new ArgumentNullException("s");
      var len = s.Length;
      // An empty string still yields one empty component, not an empty list.
      if (len == 0) return new KeyPathComponents { Components = new[] { KeyPathComponent.FromString(s) } };
      // Counts the separators strictly between the first and last character, plus one, so a
      // leading or trailing '/' adds no component. Example: "/a/b/" counts only the '/' at index
      // 2, giving 2.
      var nSeparatorsExceptOptionalOneAtBeginning = 1;
      for (var i = 1; i < len - 1; ++i) if (PathSeparatorChar == s[i]) ++nSeparatorsExceptOptionalOneAtBeginning;
      var components = new KeyPathComponent[nSeparatorsExceptOptionalOneAtBeginning];
      var n = 0;
      var offset = len > 0 && s[0] == PathSeparatorChar ? 1 : 0;
      // For "/a/b/" the offset is 1 and endi is 4. The loop cuts (1,1) "a" at index 2 and, on
      // reaching endi, (3,1) "b". A lone "/" gives one empty component, and "a//b" gives "a", ""
      // and "b".
      var endi = len > offset && s[len - 1] == PathSeparatorChar ? len - 1 : len; // index of one past last char participating in string
      var sectionstarti = offset;
      for (var i = offset;;) {
        if (i >= endi) {
          components[n] = new KeyPathComponent(s, substring: new ContentSubstring(sectionstarti, endi - sectionstarti));
          ++n;
          break;
        }
        var c = s[i];
        if (c == PathSeparatorChar) {
          components[n] = new KeyPathComponent(s, substring: new ContentSubstring(sectionstarti, i - sectionstarti));
          ++n;
          sectionstarti = i+1;
          ++i;
          continue;
        }
        ++i;
      }
      // The pre-count and the loop must agree for the array to be completely filled.
      if (n != nSeparatorsExceptOptionalOneAtBeginning) throw new InvalidOperationException("Components count mismatch.");
      return new KeyPathComponents {
        Components = components,
      };
    }

    [NotNull, System.Diagnostics.Contracts.Pure]
    public static KeyPathComponents ParseInterned([NotNull] string s, [NotNull] ChunkHashSet<KeyPathComponent> interneds) {
      var keyPathComponents = Parse(s);
      // The cast holds because Parse stores an array. Components are replaced in place with what
      // Intern returns, with AsNormalized passed as the conversion.
      var componentsArray = (KeyPathComponent[]) keyPathComponents.Components;
      for (var i = componentsArray.Length - 1; i >= 0; --i) {
        componentsArray[i] = interneds.Intern(componentsArray[i], KeyPathComponent.AsNormalized);
      }
      return keyPathComponents;
    }

    /// <param name="isAddingLeadingSlash">Used for display, etc. Since strings are concatenated, this is slow. Not to be used by code within and throughout this module seeking performance.</param>
    [NotNull]
    public string RenderToStringSlow(bool isAddingLeadingSlash) {
      var keyp = Components;
      if (keyp == null || keyp.Count == 0) {
        if (!isAddingLeadingSlash) return "";
        return PathSeparatorString;
      }
      // Capacity estimate: separators, the optional leading slash, component lengths and one
      // extra. Length excludes prefix characters, so the builder may still grow. Example: "a" and
      // "bc" with a leading slash give 1 + 1 + 3 + 1 = 6 for "/a/bc".
      var size = keyp.Count - 1;
      if (isAddingLeadingSlash) size++;
      for (var i = 0; i < keyp.Count; ++i) size += keyp[i].Length;
      ++size;
      var sb = new StringBuilder(size);
      if (isAddingLeadingSlash) {
        sb.Append(PathSeparatorChar);
      }
      for (var i = 0; i < keyp.Count; ++i) {
        if (i > 0) sb.Append(PathSeparatorChar);
        keyp[i].Write(sb);
      }
      return sb.ToString();
    }

    public override bool Equals(object obj) {
      if (ReferenceEquals(obj, null)) return false;
      return obj is KeyPathComponents && Equals((KeyPathComponents) obj);
    }

    public bool Equals(KeyPathComponents other) {
      var these = Components;
      var those = other.Components;
      // Null equals only null; a null list and an empty list are unequal.
      if (these == null != (those == null)) return false;
      if (these == null) return true;
      var count = these.Count;
      if (count != those.Count) return false;
      for (var i = 0; i < count; ++i) if (!these[i].Equals(those[i])) return false;
      return true;
    }

    public override int GetHashCode() {
      var keyp = Components;
      if (keyp == null) return 0;
      var count = keyp.Count;
      if (count == 0) return 0;
      var hash = 0;
      // Order-sensitive, so reordered components usually hash differently. Null and empty lists
      // both hash to 0.
      for (var i = 0; i < count; ++i) hash = (hash * (int) 397) ^ keyp[i].GetHashCode();
      return hash;
    }

    public override string ToString() {
      return RenderToStringSlow(true);
    }

    [NotNull]
    public KeyPathComponents Intern([NotNull] ChunkHashSet<KeyPathComponent> interneds) {
      if (interneds == null) throw new ArgumentNullException("interneds");
      // An empty or null path interns to a single empty-string component, matching what Parse
      // returns for "". The result is a new array, and Components is left as it was.
      var count = Components == null || Components.Count == 0 ? 0 : Components.Count;
      if (count == 0) {
        return new KeyPathComponents(new[] { new KeyPathComponent("") });
      }
      var componentsArray = new KeyPathComponent[count];
      for (var i = 0; i < count; ++i) {
        componentsArray[i] = interneds.Intern(Components[i], KeyPathComponent.AsNormalized);
      }
      return new KeyPathComponents(componentsArray);
    }

    public bool StartsWith(KeyPathComponents prefix) {
      var prefixComponents = prefix.Components;
      // An empty or null prefix matches any path, including one whose Components is null.
      var prefixCount = prefixComponents == null || prefixComponents.Count == 0 ? 0 : prefixComponents.Count;
      if (prefixCount == 0) return true;
      if (Components == null) return false;
      if (Components.Count < prefixCount) return false;
      for (int i = 0; i < prefixCount; ++i) {
        if (!Components[i].Equals(prefixComponents[i])) return false;
      }
      return true;
    }

    int IComparable<KeyPathComponents>.CompareTo(KeyPathComponents other) {
      IList<KeyPathComponent> thinklist0 = Components, thatlist0 = other.Components;
      if (thinklist0 == null) {
        if (thatlist0 != null) return -1;
        return 0;
      }
      if (thatlist0 == null) return 1;
      var thislist = thinklist0;
      var thatlist = thatlist0;
      var thislen = thislist.Count;
      var thatlen = thatlist.Count;
      var minlen = Math.Min(thislen, thatlen);
      for (var i = 0; i < minlen; ++i) {
        var cmp = thislist[i].CompareTo(thatlist[i]);
        if (cmp != 0) {
          return cmp;
        }
      }
      // After an equal common part the shorter path sorts first, e.g. [a] before [a, b]. Null
      // sorts before any non-null list.
      if (thislen != thatlen) return thislen < thatlen ? -1 : 1;
      return 0;
    }

    [MustUseReturnValue("Use .Intern method after and assign result to field to clone and intern")]
    [NotNull]
    public KeyPathComponents Clone() {
      // Shallow copy into a List, and a null list becomes an empty one.
      return new KeyPathComponents(Components != null ? new List<KeyPathComponent>(Components) : new List<KeyPathComponent>());
    }
  }
}
