namespace JetBrains.Application.Settings.Storage {
  // Equality, ordering and hashing of path components: by the text a component stands for (its
  // prefix character, if any, then its slice of the content), compared char by char (ordinal),
  // without building that text.
  public partial struct KeyPathComponent {
    private int TextLength {
      get { return (ContentPrefix != '\0' ? 1 : 0) + Length; }
    }

    private char TextCharAt(int index) {
      if (ContentPrefix != '\0') {
        if (index == 0) return ContentPrefix;
        index--;
      }
      uint offset, length;
      ContentSubstring.GetOffsetAndLength(Content.Length, out offset, out length);
      return Content[(int) offset + index];
    }

    private bool EqualsCore(KeyPathComponent other) {
      int length = TextLength;
      if (length != other.TextLength) return false;
      if (length > 0 && GetHashCode() != other.GetHashCode()) return false;
      for (int i = 0; i < length; i++)
        if (TextCharAt(i) != other.TextCharAt(i)) return false;
      return true;
    }

    public int CompareTo(KeyPathComponent other) {
      int length = TextLength, otherLength = other.TextLength;
      for (int i = 0; i < length && i < otherLength; i++) {
        int diff = TextCharAt(i) - other.TextCharAt(i);
        if (diff != 0) return diff;
      }
      return length - otherLength;
    }

    public override int GetHashCode() {
      if (myCachedHashCode != 0) return myCachedHashCode;
      int hash = 0;
      int length = TextLength;
      unchecked {
        for (int i = 0; i < length; i++)
          hash = hash * 31 + TextCharAt(i);
      }
      myCachedHashCode = hash;
      return hash;
    }
  }
}
