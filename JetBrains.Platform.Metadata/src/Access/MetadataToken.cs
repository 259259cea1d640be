/*
 * Wraps a 32-bit metadata token whose top byte selects a metadata table and whose low 24 bits hold
 * a row number. The TT_ constants give each table's top-byte pattern, and every Is* property masks
 * off the row and compares the rest against one of them. Equality, hashing, the operators and the
 * nested comparer all compare the raw 32-bit value, so tokens from different tables with the same
 * row stay distinct.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
    public struct MetadataToken
    {
        /// <summary>
        /// Keeps the low 24 bits, the row number; TYPE_MASK below keeps the other 8 bits, so the
        /// two masks together cover each bit exactly once.
        /// </summary>
        public const uint RID_MASK = 0xffffff;
        public const uint TT_ASSEMBLY = 0x20000000;
        public const uint TT_ASSEMBLYREF = 0x23000000;
        public const uint TT_CUSTOMATTRIBUTE = 0x0c000000;
        public const uint TT_EVENT = 0x14000000;
        public const uint TT_EXPORTEDTYPE = 0x27000000;
        public const uint TT_FIELDDEF = 0x04000000;
        public const uint TT_FILE = 0x26000000;
        public const uint TT_GENERICPARAM = 0x2a000000;
        public const uint TT_GENERICPARAMCONSTRAINT = 0x2c000000;
        public const uint TT_INTERFACEIMPL = 0x09000000;
        public const uint TT_MANIFESTRESOURCE = 0x28000000;
        public const uint TT_MEMBERREF = 0x0a000000;
        public const uint TT_METHODDEF = 0x06000000;
        public const uint TT_METHODSPEC = 0x2b000000;
        public const uint TT_MODULE = 0x00000000;
        public const uint TT_MODULEREF = 0x1a000000;
        public const uint TT_PARAMDEF = 0x08000000;
        public const uint TT_PERMISSION = 0x0e000000;
        public const uint TT_PROPERTY = 0x17000000;
        public const uint TT_STANDALONE_SIG = 0x11000000;
        public const uint TT_TYPEDEF = 0x02000000;
        public const uint TT_TYPEREF = 0x01000000;
        public const uint TT_TYPESPEC = 0x1b000000;
        public const uint TYPE_MASK = 0xff000000;

        private readonly uint myToken;

        public MetadataToken(uint token)
        {
            myToken = token;
        }

        public MetadataToken(MetadataTableId tableId, int rid)
        {
            // Shifts the table id into the top byte and clips the row to 24 bits; bits of either
            // that overflow their field are dropped rather than reported. Example: a table id of 6
            // with rid 5 gives 0x06000005, which IsMethodDef; a rid of 0x1000001 keeps only 1, and
            // a rid of -1 becomes 0xFFFFFF.
            myToken = (((uint) tableId) << 24 & TYPE_MASK) + ((uint) rid & RID_MASK);
        }
        public uint Value
        {
            get { return myToken; }
        }

        public bool IsNil
        {
            // Looks only at the row bits, so a typed nil such as 0x02000000 is nil here yet is not
            // equal to Nil, since equality compares all 32 bits.
            get { return (myToken & RID_MASK) == 0; }
        }

        public uint RID
        {
            get { return myToken & RID_MASK; }
        }

        internal uint Type
        {
            get { return myToken & TYPE_MASK; }
        }

        public MetadataTableId TableId
        {
            // Shifts the top byte down, so 0x0A000003 yields table id 0x0A; any byte value is cast
            // to the enum even if no member matches it.
            get { return (MetadataTableId) ((myToken & TYPE_MASK) >> 24); }
        }

        public bool IsAssembly
        {
            get { return (myToken & TYPE_MASK) == TT_ASSEMBLY; }
        }

        public bool IsAssemblyRef
        {
            get { return (myToken & TYPE_MASK) == TT_ASSEMBLYREF; }
        }

        public bool IsCustomAttribute
        {
            get { return (myToken & TYPE_MASK) == TT_CUSTOMATTRIBUTE; }
        }

        public bool IsEvent
        {
            get { return (myToken & TYPE_MASK) == TT_EVENT; }
        }

        public bool IsExportedType
        {
            get { return (myToken & TYPE_MASK) == TT_EXPORTEDTYPE; }
        }

        public bool IsFieldDef
        {
            get { return (myToken & TYPE_MASK) == TT_FIELDDEF; }
        }

        public bool IsFile
        {
            get { return (myToken & TYPE_MASK) == TT_FILE; }
        }

        public bool IsGenericParam
        {
            get { return (myToken & TYPE_MASK) == TT_GENERICPARAM; }
        }

        public bool IsGenericParamConstraint
        {
            get { return (myToken & TYPE_MASK) == TT_GENERICPARAMCONSTRAINT; }
        }

        public bool IsInterfaceImpl
        {
            get { return (myToken & TYPE_MASK) == TT_INTERFACEIMPL; }
        }

        public bool IsManifestResource
        {
            get { return (myToken & TYPE_MASK) == TT_MANIFESTRESOURCE; }
        }

        public bool IsMemberRef
        {
            get { return (myToken & TYPE_MASK) == TT_MEMBERREF; }
        }

        public bool IsMethodDef
        {
            get { return (myToken & TYPE_MASK) == TT_METHODDEF; }
        }

        public bool IsMethodSpec
        {
            get { return (myToken & TYPE_MASK) == TT_METHODSPEC; }
        }

        public bool IsModule
        {
            // TT_MODULE is zero, so this is also true for Nil and for any token whose top byte is
            // zero.
            get { return (myToken & TYPE_MASK) == TT_MODULE; }
        }

        public bool IsModuleRef
        {
            get { return (myToken & TYPE_MASK) == TT_MODULEREF; }
        }

        public bool IsParamDef
        {
            get { return (myToken & TYPE_MASK) == TT_PARAMDEF; }
        }

        public bool IsPermission
        {
            get { return (myToken & TYPE_MASK) == TT_PERMISSION; }
        }

        public bool IsProperty
        {
            get { return (myToken & TYPE_MASK) == TT_PROPERTY; }
        }

        public bool IsStandaloneSig
        {
            get { return (myToken & TYPE_MASK) == TT_STANDALONE_SIG; }
        }

        public bool IsTypeDef
        {
            get { return (myToken & TYPE_MASK) == TT_TYPEDEF; }
        }

        public bool IsTypeRef
        {
            get { return (myToken & TYPE_MASK) == TT_TYPEREF; }
        }

        public bool IsTypeSpec
        {
            get { return (myToken & TYPE_MASK) == TT_TYPESPEC; }
        }

        public override string ToString()
        {
            // Hex with no padding or prefix: 0x02000001 prints as 2000001, and Nil as 0.
            return string.Format("{0:X}", myToken);
        }

        public override bool Equals(object obj)
        {
            // Null and boxed values of any other type compare unequal.
            return
                obj is MetadataToken &&
                ((MetadataToken) obj).myToken == myToken;
        }

        public override int GetHashCode()
        {
            return myToken.GetHashCode();
        }

        public static bool operator ==(MetadataToken token1, MetadataToken token2)
        {
            return token1.myToken == token2.myToken;
        }

        public static bool operator !=(MetadataToken token1, MetadataToken token2)
        {
            return token1.myToken != token2.myToken;
        }

        #region Static members

        public static readonly MetadataToken Nil = new MetadataToken(0);

        /// <summary>
        /// Shared comparer for dictionaries and sets keyed by tokens; it compares the same raw
        /// value as == without the boxing that Equals(object) needs.
        /// </summary>
        public static readonly IEqualityComparer<MetadataToken> EqualityComparer = new EqualityComparerImpl();

        public static MetadataToken MakeTypedNil(MetadataTableId table)
        {
            // Keeps the table byte with row 0, so the result IsNil yet still reports its table
            // through TableId.
            return new MetadataToken(table, 0);
        }

        public bool IsInRange(MetadataTokenRange range)
        {
            // A token of another table is out of range whatever its row; within the same table
            // both bounds are inclusive, so a range 3..5 accepts rows 3, 4 and 5.
            if (TableId != range.TableId)
                return false;
            return RID >= range.StartRid && RID <= range.EndRid;
        }

        #endregion

        #region EqualityComparer

        public class EqualityComparerImpl : IEqualityComparer<MetadataToken>
        {
            #region IEqualityComparer<MetadataToken> Members

            public bool Equals(MetadataToken x, MetadataToken y)
            {
                return x.myToken == y.myToken;
            }

            public int GetHashCode(MetadataToken obj)
            {
                return obj.myToken.GetHashCode();
            }

            #endregion
        }

        #endregion
    }
}
