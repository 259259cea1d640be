/*
 * Builds an icon ID out of several other icon IDs, flattening any composite argument by one level
 * so that its parts are spliced in place. The parts array defines identity: equality, ordering,
 * hashing and the text form all walk it element by element, in order.
 */
namespace JetBrains.UI.Icons.ComposedIcons
{
    using JetBrains.Annotations;
    using JetBrains.Util;

    /// <summary>
    /// Composition of several icons. 
    /// </summary>
    public class CompositeIconId : IconId
    {
        internal CompositeIconId([NotNull] IconId[] parts)
        {
            if (parts == null)
                throw new System.ArgumentNullException("parts");
            this.Parts = parts;
        }

        public readonly IconId[] Parts;

        [NotNull]
        public static IconId Compose([NotNull] IconId part0, [NotNull] IconId part1)
        {
            if (part0 == null)
                throw new System.ArgumentNullException("part0");
            if (part1 == null)
                throw new System.ArgumentNullException("part1");

            var composite0 = part0 as CompositeIconId;
            var composite1 = part1 as CompositeIconId;
            if (composite0 == null && composite1 == null)
            {
                return new CompositeIconId(new[] { part0, part1 });
            }

            var length = (composite0 != null ? composite0.Parts.Length : 1) + (composite1 != null ? composite1.Parts.Length : 1);
            var allparts = new IconId[length];
            var index = 0;
            if (composite0 != null)
            {
                for (int i = 0; i < composite0.Parts.Length; i++)
                    allparts[index++] = composite0.Parts[i];
            }
            else
                allparts[index++] = part0;

            if (composite1 != null)
            {
                for (int i = 0; i < composite1.Parts.Length; i++)
                    allparts[index++] = composite1.Parts[i];
            }
            else
                allparts[index++] = part1;

            // Checks that the copy filled exactly the counted length.
            if (index != length)
                throw new System.InvalidOperationException("Misalignment.");

            return new CompositeIconId(allparts);
        }

        [NotNull]
        public static IconId Compose([NotNull] params IconId[] parts)
        {
            if (parts == null)
                throw new System.ArgumentNullException("parts");

            var length = 0;
            for (var i = 0; i < parts.Length; i++)
            {
                var composite = parts[i] as CompositeIconId;
                length += composite != null ? composite.Parts.Length : 1;
            }

            if (length == parts.Length)
            {
                return new CompositeIconId(parts);
            }
            else
            {
                var allparts = new IconId[length];
                var index = 0;
                for (var i = 0; i < parts.Length; i++)
                {
                    var composite = parts[i] as CompositeIconId;
                    if (composite != null)
                    {
                        for (var iComposite = 0; iComposite < composite.Parts.Length; iComposite++)
                            allparts[index++] = composite.Parts[iComposite];
                    }
                    else
                        allparts[index++] = parts[i];
                }

                if (index != length)
                    throw new System.InvalidOperationException("Misalignment.");

                return new CompositeIconId(allparts);
            }
        }

        #region CrappyBase

        /// <summary>
        /// A non-composite other is ordered by type name, compared ordinally, with an empty name
        /// for null. Composites compare part by part, then by length, so (a, b) sorts before (a, b,
        /// c).
        /// </summary>
        public override int CompareTo(IconId otherRaw)
        {
            var other = otherRaw as CompositeIconId;
            if (other == null)
                return string.Compare(this.GetType().Name, otherRaw != null ? otherRaw.GetType().Name : string.Empty, System.StringComparison.Ordinal);

            var comparelen = System.Math.Min(this.Parts.Length, other.Parts.Length);
            for (var i = 0; i < comparelen; i++)
            {
                var compare = this.Parts[i].CompareTo(other.Parts[i]);
                if (compare != 0)
                    return compare;
            }

            return this.Parts.Length.CompareTo(other.Parts.Length);
        }

        /// <summary>
        /// Equal only to a composite with the same parts in the same order, so (a, b) differs from
        /// (b, a).
        /// </summary>
        public override bool Equals(IconId otherRaw)
        {
            if (ReferenceEquals(null, otherRaw))
                return false;
            if (ReferenceEquals(this, otherRaw))
                return true;

            var other = otherRaw as CompositeIconId;
            if (other == null)
                return false;

            if (this.Parts.Length != other.Parts.Length)
                return false;

            for (var i = 0; i < this.Parts.Length; i++)
            {
                if (!this.Parts[i].Equals(other.Parts[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Order-sensitive mix: with part hashes 1 and 2, h goes 0, then 1, then 1 × 239 ^ 2 = 237.
        /// Equal part sequences give equal hashes.
        /// </summary>
        protected override int GetHashCodeCore()
        {
            var h = 0;
            for (var i = 0; i < this.Parts.Length; i++)
            {
                h *= 239;
                h ^= this.Parts[i].GetHashCode();
            }

            return h;
        }

        /// <summary>
        /// Produces text such as Composite(x, y), quoting each part's text where needed.
        /// </summary>
        protected override string ToStringCore()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Composite(");
            for (var i = 0; i < this.Parts.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.Append(this.Parts[i].ToString().QuoteIfNeeded());
            }

            sb.Append(')');
            return sb.ToString();
        }

        #endregion
    }
}
