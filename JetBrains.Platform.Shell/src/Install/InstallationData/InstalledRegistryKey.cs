/*
 * A registry key item that builds child keys and values under its own hive and key. Its equality
 * and ordering are the base's, so only hive and key take part.
 */
namespace JetBrains.Application.Install.InstallationData
{
    using System;
    using JetBrains.Annotations;

    public class InstalledRegistryKey : InstalledRegistryItemBase, IEquatable<InstalledRegistryKey>, IComparable<InstalledRegistryKey> {
        public InstalledRegistryKey() {
        }

        public InstalledRegistryKey(InstalledRegistryHive hive, [NotNull] string key)
            : base(hive, key) {
        }


        [NotNull]
        public InstalledRegistryKey CreateKey([NotNull] string relpath) {
            return new InstalledRegistryKey(this.Hive, this.Key + @"\" + relpath);
        }


        [NotNull]
        public InstalledRegistryValue CreateValue([NotNull] string name, [NotNull] object value) {
            return new InstalledRegistryValue(this.Hive, this.Key, name, value);
        }


        public override string ToString() {
            return string.Format("<RegistryKeyXml Hive=“{0}” Key=“{1}”>", this.Hive, this.Key);
        }

        int IComparable<InstalledRegistryKey>.CompareTo(InstalledRegistryKey other) {
            return ((IComparable<InstalledRegistryItemBase>) this).CompareTo(other);
        }

        /// <summary>
        /// Adds nothing to the base comparison beyond the null check.
        /// </summary>
        public bool Equals(InstalledRegistryKey registryKeyXml) {
            if (registryKeyXml == null)
                return false;
            return base.Equals(registryKeyXml);
        }
    }
}
