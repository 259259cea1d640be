/*
 * A registry value is held as a name, a text form of the value and a type tag. The constructor
 * picks the tag from the CLR type of the given object. Equality, hashing and ordering first defer
 * to the base item's hive and key, then compare Name and Value, with null treated as an empty
 * string throughout.
 */
namespace JetBrains.Application.Install.InstallationData
{
    using System;
    using System.Globalization;
    using JetBrains.Annotations;

    /// <summary>
    /// A named registry value under a key. The value is kept as text with its type: a number is a
    /// DWORD, bytes are Binary (hex text), anything else a String.
    /// </summary>
    public class InstalledRegistryValue : InstalledRegistryItemBase, IEquatable<InstalledRegistryValue>, IComparable<InstalledRegistryValue> {
        public InstalledRegistryValue() {
        }

        public InstalledRegistryValue(InstalledRegistryHive hive, [NotNull] string key, [NotNull] string name, [NotNull] object value)
            : base(hive, key) {
            if (name == null)
                throw new ArgumentNullException("name");
            if (value == null)
                throw new ArgumentNullException("value");
            this.Name = name;
            if (value is int || value is uint || value is short || value is ushort || value is byte) {
                this.ValueType = InstalledRegistryValueType.Dword;
                // An int is reinterpreted as uint so its bits survive: -1 becomes "4294967295".
                // Other small types go through Convert.ToUInt32, which throws OverflowException
                // for a negative short. Invariant culture keeps the text free of group separators.
                this.Value = Convert.ToUInt32(value is int ? unchecked((uint) (int) value) : value).ToString(CultureInfo.InvariantCulture);
            } else if (value is bool) {
                this.ValueType = InstalledRegistryValueType.Dword;
                this.Value = ((bool) value) ? "1" : "0";
            } else if (value is byte[]) {
                this.ValueType = InstalledRegistryValueType.Binary;
                // BitConverter gives "0A-FF" for bytes 10 and 255, so removing the dashes leaves
                // "0AFF". An empty array gives "".
                this.Value = BitConverter.ToString((byte[]) value).Replace("-", "");
            } else {
                this.ValueType = InstalledRegistryValueType.String;
                // Everything else becomes a String, including long and double, so 5L is stored as
                // String "5".
                this.Value = value.ToString();
            }
        }

        /// <summary>An empty name stands for the key's default value.</summary>
        [NotNull]
        public string Name { get; set; } = "";

        [NotNull]
        public string Value { get; set; } = "";

        public InstalledRegistryValueType ValueType { get; set; }

        public override string ToString() {
            return string.Format("<RegistryValueXml Hive=“{0}” Key=“{1}” Name=“{2}” Value=“{3}” Type=“{4}”>", this.Hive, this.Key, this.Name, this.Value, this.ValueType);
        }

        public override bool Equals(object obj) {
            return this.Equals(obj as InstalledRegistryValue);
        }

        public override int GetHashCode() {
            // ValueType is left out of the hash. Equal values still hash alike, since Equals also
            // requires equal Name and Value.
            return base.GetHashCode() + 29 * ((this.Name ?? "").GetHashCode() + 29 * (this.Value ?? "").GetHashCode());
        }

        int IComparable<InstalledRegistryValue>.CompareTo(InstalledRegistryValue other) {
            // Ordering is by the base item first, then Name and Value by ordinal comparison.
            // ValueType takes no part, so Dword "1" and String "1" with the same name compare as
            // 0.
            int result = ((IComparable<InstalledRegistryItemBase>) this).CompareTo(other);
            if (result != 0)
                return result;
            result = string.CompareOrdinal(this.Name ?? "", other.Name ?? "");
            if (result != 0)
                return result;
            return string.CompareOrdinal(this.Value ?? "", other.Value ?? "");
        }

        public bool Equals(InstalledRegistryValue other) {
            if (other == null)
                return false;
            // Unlike ordering, equality also requires the same ValueType.
            return base.Equals(other) && (this.Name ?? "") == (other.Name ?? "") && (this.Value ?? "") == (other.Value ?? "") && this.ValueType == other.ValueType;
        }
    }
}
