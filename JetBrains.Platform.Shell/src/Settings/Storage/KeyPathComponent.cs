using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;
// ReSharper disable InconsistentNaming

namespace JetBrains.Application.Settings.Storage {
  /// <summary>Can include a prefix character and a substring of the string. Intended to be used for substrings with internization. That is, the loaded XDocument's strings may be sliced to avoid allocating many copies of the same string.</summary>
  public partial struct KeyPathComponent : IEquatable<KeyPathComponent>, IComparable<KeyPathComponent> {
    [NotNull] public readonly string Content;
    public readonly ContentSubstring ContentSubstring;
    public readonly char ContentPrefix;
    /// <summary>
    /// Filled in by GetHashCode, which the constructor calls so that every built value carries its
    /// hash.
    /// </summary>
    private int myCachedHashCode;

    /// <param name="content">Must not be null.</param>
    /// <param name="prefix">Optional. Null char literal indicates no prefix (that is, a prefix that is empty).</param>
    /// <param name="substring">Optional. Specify default(ContentSubstring) or no argument at all to indicate whole string.</param>
    public KeyPathComponent([NotNull] string content, char prefix = '\0', ContentSubstring substring = new ContentSubstring()) : this() {
      Content = content;
      ContentSubstring = substring;
      ContentPrefix = prefix;
      GetHashCode();
    }

    /// <summary>Constructs a string value from this path component. Possibly concatenates strings. May take miniscule amounts of time. This method is for UI settings display etc. This method is not fast. This class stores strings in unconcatenated raw format so as to conserve memory. This method decodes the unconcatenated raw format.</summary>
    /// <seealso cref="ContentSubstring">Contains the information about what part of the content string was chosen when this path component was parsed from the serialized text.</seealso>
    [MustUseReturnValue, NotNull]
    public string GetPathComponentSlow() {
      // Whole with no prefix returns Content itself, with no allocation.
      var isWhole = this.ContentSubstring.RawValue == 0;
      StringBuilder sb;
      if (this.ContentPrefix == '\0') {
        // No prefix.
        if (isWhole) {
          return Content;
        }
        return ContentSubstring.ApplyTo(Content);
      }
      else
      {
        // Prefix char prepended to the string.
        if (isWhole) {
          sb = new StringBuilder(this.Content.Length + 1);
          sb.Append(this.ContentPrefix);
          sb.Append(this.Content);
          return sb.ToString();
        }
        else {
          // Sizes the buffer from Length, which already applies the slice, plus 1 for the prefix.
          sb = new StringBuilder(this.Length + 1);
          sb.Append(this.ContentPrefix);
          this.ContentSubstring.WriteTo(this.Content, sb);
          return sb.ToString();
        }
      }
    }

    /// <summary>Efficiently writes this component to given string builder. Does not concatenate strings. This method is fast compared to the GetPathComponentSlow() and doesn't create any temporary garbage strings. Only the StringBuilder is ever touched, or resized.</summary>
    /// <seealso cref="ContentSubstring">Contains the information about what part of the content string was chosen when this path component was parsed from the serialized text.</seealso>
    public void Write([NotNull] StringBuilder sb) {
      if (sb == null) throw new ArgumentNullException("sb");
      var isWhole = this.ContentSubstring.RawValue == 0;
      if (this.ContentPrefix == '\0') {
        // No prefix.
        if (isWhole) {
          sb.Append(this.Content);
          return;
        }
        this.ContentSubstring.WriteTo(this.Content, sb);
        return;
      }
      // Prefix char prepended to the string.
      if (isWhole) {
        sb.Append(this.ContentPrefix);
        sb.Append(this.Content);
        return;
      }
      sb.Append(this.ContentPrefix);
      this.ContentSubstring.WriteTo(this.Content, sb);
      return;
    }

    public override bool Equals(object obj) {
      if (ReferenceEquals(obj, null)) return false;
      if (obj is KeyPathComponent) {
        var o = (KeyPathComponent) obj;
        return EqualsCore(o);
      }
      if (obj is string) {
        // A string compares as a whole, prefix-free component. So "=a" equals a component only if
        // the content and prefix rules in EqualsCore treat them alike.
        var o = FromString((string)obj);
        return EqualsCore(o);
      }
      return false;
    }

    public bool Equals(string s) {
      if (ReferenceEquals(s, null)) return false;
      return EqualsCore(FromString(s));
    }

    public bool Equals(KeyPathComponent other) {
      return EqualsCore(other);
    }

    public static bool operator ==(KeyPathComponent a, KeyPathComponent b) {
      return a.EqualsCore(b);
    }

    public static bool operator !=(KeyPathComponent a, KeyPathComponent b) {
      return !a.EqualsCore(b);
    }

    /// <summary>Creates a path component from a string. There is no prefix. The subtring covers the whole string. In other words, this component represents the unchanged string given as the only argument here.</summary>
    [NotNull, System.Diagnostics.Contracts.Pure]
    public static KeyPathComponent FromString([NotNull] string s) {
      if (s == null) throw new ArgumentNullException("s");
      return new KeyPathComponent(s);
    }

    /// <summary>Creates a path component from a substring of given string. No substring probably means component represents a whole string.</summary>
    /// <param name="prefix">Optional. If 0 (which is default) then there is no prefix. Otherwise the prefix.</param>
    [NotNull, System.Diagnostics.Contracts.Pure]
    public static KeyPathComponent FromSubstring([NotNull] string s, int offset = 0, int length = -1, char prefix = '\0') {
      if (s == null) throw new ArgumentNullException("s");
      ContentSubstring contentmeta;
      if (offset == 0 && length == -1) {
        contentmeta = new ContentSubstring();
      } else {
        // A length of -1 with a non-zero offset runs to the end. For example, "abcdef" at offset 2
        // gives (2,4).
        contentmeta = new ContentSubstring(offset, length == -1 ? s.Length - offset : length);
      }
      var result = new KeyPathComponent(s, prefix, contentmeta);
      // Throws through OnError.Throw on a bad range, so no invalid slice leaves this factory.
      result.AssertValid();
      return result;
    }

    [System.Diagnostics.Contracts.Pure]
    public override string ToString() {
      if (this.ContentPrefix == '\0' && this.ContentSubstring.RawValue == 0) {
        return this.Content ?? "{NULL}";
      }
      return string.Format("'{0}' + {1} @ {2}", this.ContentPrefix != '\0' ? this.ContentPrefix.ToString() : "\0", StringUtil.QuoteIfNeeded(this.Content), this.ContentSubstring);
    }

    public bool AssertValid(OnError onerror = null) {
      OnError onerror_nonnull = onerror ?? OnError.Throw;
      if (Content == null) {
        onerror_nonnull.Handle(new InvalidOperationException("The content of the path component is not defined. Semantically this corresponds to the NULL value of the object."));
        return false;
      }
      return this.ContentSubstring.AssertValid(Content.Length, onerror_nonnull);
    }

    [System.Diagnostics.Contracts.Pure]
    public bool IsNull {
      get { return Content == null; }
    }

    [System.Diagnostics.Contracts.Pure]
    public int Length {
      get {
        string content = Content;
        if (content == null) return 0;
        int nTotalLen = content.Length;
        // An empty content string gives 0 whatever the slice says.
        if (nTotalLen == 0) return nTotalLen;
        return ContentSubstring.GetLength(nTotalLen);
      }
    }

    [System.Diagnostics.Contracts.Pure]
    public char GetFirstChar() {
      // The prefix, when set, comes before any content, so it is the first character.
      if (this.ContentPrefix != '\0') return this.ContentPrefix;
      var content = this.Content;
      if (string.IsNullOrEmpty(content)) return '\0';
      if (ContentSubstring.RawValue == 0) return content[0];
      return ContentSubstring.GetFirstChar(content);
    }

    [MustUseReturnValue, NotNull]
    public string GetTextWithoutFirstCharSlow() {
      if (StringUtil.IsEmpty(Content)) return "";
      if (ContentSubstring.RawValue == 0) {
        if (ContentPrefix != '\0') {
          // With a prefix set, removing the first character removes the prefix, which leaves the
          // whole content.
          return Content;
        }
        return Content.Substring(1);
      }
      var pathComponent = GetPathComponentSlow();
      if (!StringUtil.IsEmpty(pathComponent)) return pathComponent.Substring(1);
      return pathComponent;
    }

    /// <summary>
    /// Brings a component to one canonical form for interning. A leading '=' is held as the prefix
    /// and the rest as a whole string, so equal paths share one instance.
    /// </summary>
    public static KeyPathComponent AsNormalized(KeyPathComponent unnormalized) {
      var firstChar = unnormalized.GetFirstChar();
      // Already canonical: a whole string with the prefix set, or a whole string with no prefix
      // that does not start with '='. These are returned without allocating.
      if (unnormalized.ContentSubstring.RawValue == 0) {
        if (unnormalized.ContentPrefix == KeyPathComponents.WellKnownPrefixChar) {
          return unnormalized;
        }
        if (unnormalized.ContentPrefix == '\0') {
          if (firstChar != KeyPathComponents.WellKnownPrefixChar) {
            return unnormalized;
          }
        }
      }
      if (firstChar != KeyPathComponents.WellKnownPrefixChar) {
        // A slice with no leading '=' becomes a plain whole string, so it no longer refers to the
        // large source string.
        return new KeyPathComponent(unnormalized.GetPathComponentSlow());
      }
      var wellKnownPrefix = KeyPathComponents.WellKnownPrefixChar;
      return new KeyPathComponent(unnormalized.GetTextWithoutFirstCharSlow(), wellKnownPrefix);
    }

    public bool IsEmpty() {
      if (this == default(KeyPathComponent)) return true;
      var len = Length;
      return len == 0;
    }
  }
}
