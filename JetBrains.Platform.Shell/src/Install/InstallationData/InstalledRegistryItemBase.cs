/*
 * Base record for an installed registry item, identified by hive and key. Equality, hashing and
 * ordering all compare the hive first and then the key. A null key is treated as an empty string,
 * so a null key and an empty key count as the same item. AssertValid rejects an empty key, or a
 * key that contains a forward slash.
 */
namespace JetBrains.Application.Install.InstallationData
{
    using System;
    using JetBrains.Annotations;

    public class InstalledRegistryItemBase : IEquatable<InstalledRegistryItemBase>, IComparable<InstalledRegistryItemBase> {
        public InstalledRegistryItemBase(InstalledRegistryHive hive, [NotNull] string key) {
            this.Hive = hive;
            this.Key = key;
        }

        public InstalledRegistryItemBase() {}
        public InstalledRegistryHive Hive { get; set; }
        [CanBeNull]
        public string Key { get; set; }


        /// <summary>
        /// Checks the conditions in order: null or empty first, then any "/", for example
        /// "Software/X". Keys must use backslashes.
        /// </summary>
        public virtual void AssertValid() {
            if (string.IsNullOrEmpty(this.Key)) {
                throw new InvalidOperationException(string.Format("The key must not be empty."));
            } else if (this.Key.IndexOf("/") >= 0) {
                throw new InvalidOperationException(string.Format("The slashes in the key must be reverse."));
            }
        }

        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            } else {
                return this.Equals(obj as InstalledRegistryItemBase);
            }
        }

        public override int GetHashCode() {
            // Kept consistent with Equals: the null key hashes as "", matching the null-as-empty
            // rule.
            return this.Hive.GetHashCode() + 29 * (this.Key ?? "").GetHashCode();
        }

        int IComparable<InstalledRegistryItemBase>.CompareTo(InstalledRegistryItemBase other) {
            // Orders by hive, then by key ordinal string order with null treated as "".
            int result = this.Hive.CompareTo(other.Hive);
            if (result != 0) {
                return result;
            }
            result = (this.Key ?? "").CompareTo(other.Key ?? "");
            if (result != 0) {
                return result;
            }
            return 0;
        }

        public bool Equals(InstalledRegistryItemBase other) {
            if (other == null) {
                return false;
            }
            if (object.Equals(this.Hive,other.Hive)) { 
                return object.Equals(this.Key ?? "", other.Key ?? "");
            }
            return false;
        }
    }
}
