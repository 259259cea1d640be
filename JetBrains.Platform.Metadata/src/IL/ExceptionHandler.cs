/*
 * Holds the parsed exception clauses of IL method bodies, orders such clauses by nesting, and
 * reads method bodies and field initial data straight from a PE image stream. ExceptionHandler is
 * a read-only record of one clause's offsets and lengths, with a filter offset or catch type token
 * filled in only by the matching constructor. IlImageBodyAccess looks up a member's RVA through
 * the metadata reader, maps it to a position with PEFile, and reads from the shared stream while
 * holding a lock on it.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Metadata.Utils.PE;

namespace JetBrains.Metadata.IL
{
    public class ExceptionHandler
    {
        private readonly int myCatchBlockLen;
        private readonly int myCatchOffset;
        /// <summary>
        /// Left at its default (value 0, which IsNil) unless the catch-type constructor is used;
        /// likewise myFilterOffset stays 0 unless the filter constructor is used.
        /// </summary>
        private readonly MetadataToken myCatchTypeToken;
        private readonly int myFilterOffset;
        private readonly int myTryBlockLen;
        private readonly int myTryOffset;
        private readonly ExceptionHandlerType myType;

        internal ExceptionHandler(ExceptionHandlerType type, int tryOffset, int tryLength, int handlerOffset, int handlerLength)
        {
            myType = type;
            myTryOffset = tryOffset;
            myTryBlockLen = tryLength;
            myCatchOffset = handlerOffset;
            myCatchBlockLen = handlerLength;
        }

        internal ExceptionHandler(
            ExceptionHandlerType type,
            int tryOffset, int tryLength, 
            int handlerOffset, int handlerLength,
            int filterOffset) : this(type, tryOffset, tryLength, handlerOffset, handlerLength)
        {
            myFilterOffset = filterOffset;
        }

        internal ExceptionHandler(ExceptionHandlerType type,
            int tryOffset, int tryLength,
            int handlerOffset, int handlerLength,
            MetadataToken catchType) : this(type, tryOffset, tryLength, handlerOffset, handlerLength)
        {
            myCatchTypeToken = catchType;
        }

        public ExceptionHandlerType Type
        {
            get { return myType; }
        }

        public int TryOffset
        {
            get { return myTryOffset; }
        }

        public int TryLength
        {
            get { return myTryBlockLen; }
        }

        public int HandlerOffset
        {
            get { return myCatchOffset; }
        }

        public int HandlerLength
        {
            get { return myCatchBlockLen; }
        }

        public int FilterOffset
        {
            get { return myFilterOffset; }
        }

        public MetadataToken CatchTypeToken
        {
            get { return myCatchTypeToken; }
        }
    }

    /// <summary>
    /// Orders handlers so that one nested inside another's protected block or handler block sorts
    /// after it, giving outermost-first order, in which IlMetadataFormatter opens their braces.
    /// </summary>
    public class ExceptionHandlersComparer : IComparer<IMethodBodyExceptionHandler>
    {
        public static readonly IComparer<IMethodBodyExceptionHandler> Instance = new ExceptionHandlersComparer();

        private ExceptionHandlersComparer()
        {
        }

        public int Compare(IMethodBodyExceptionHandler x,
                           IMethodBodyExceptionHandler y)
        {
            // Enclosing regions sort first, then unrelated regions by handler offset.
            if (ContainedIn(x, y))
                return 1;
            if (ContainedIn(y, x))
                return -1;
            // Neither contains the other: handlers sharing one try block, for example both with
            // try 0..10 and handlers starting at 10 and 15, fall through to here and sort by
            // handler start.
            return x.HandlerOffset.CompareTo(y.HandlerOffset);
        }

        private static bool ContainedIn(IMethodBodyExceptionHandler what, IMethodBodyExceptionHandler where)
        {
            // True when both of what's blocks lie inside where's try block; the try end must be
            // strictly larger, so two clauses with the same try block are never nested by this
            // test. Example: where has try 0..20, what has try 2..8 and handler 8..12, giving
            // true.
            if (where.TryOffset <= what.TryOffset &&
                where.TryOffset + where.TryLength > what.TryOffset + what.TryLength &&
                where.TryOffset <= what.HandlerOffset &&
                where.TryOffset + where.TryLength >= what.HandlerOffset + what.HandlerLength)
                return true;
            // Same test against where's handler block, covering a try statement placed inside a
            // catch, filter or finally block.
            if (where.HandlerOffset <= what.TryOffset &&
                where.HandlerOffset + where.HandlerLength > what.TryOffset + what.TryLength &&
                where.HandlerOffset <= what.HandlerOffset &&
                where.HandlerOffset + where.HandlerLength >= what.HandlerOffset + what.HandlerLength)
                return true;
            return false;
        }
    }

    public class IlImageBodyAccess
    {
        private readonly System.IO.Stream myImage;
        private readonly IMetadataAccess myMetadata;
        private readonly PEFile myPeFile;

        public IlImageBodyAccess(System.IO.Stream image, IMetadataAccess metadata)
        {
            myImage = image;
            myMetadata = metadata;
            // Reads the PE headers from offset 0, so the stream must start at the image's first
            // byte.
            myPeFile = new PEFile(new StreamBinaryReader(image, 0));
        }

        [CanBeNull]
        public ILMethodBody GetMethodBody(MetadataToken methodToken)
        {
            // Both read methods lock the shared stream and do all their reading inside the lock,
            // so concurrent calls do not interleave on it.
            lock (myImage)
            {
                MethodProperties properties = myMetadata.GetMethodProperties(methodToken);
                // A zero RVA, or an RVA that RvaToVa maps to zero or less, ends in null rather
                // than an exception.
                if (properties.CodeRVA > 0)
                {
                    int addr = myPeFile.RvaToVa(properties.CodeRVA);
                    if (addr > 0)
                        return ILMethodBody.DecodeMethodBody(myMetadata, new StreamBinaryReader(myImage, addr));
                }
            }
            return null;
        }

        [CanBeNull]
        public byte[] GetFieldInitialValue(MetadataToken fieldToken, int valueSize)
        {
            // valueSize comes from the caller, not from metadata; exactly that many bytes are
            // requested at the mapped address.
            lock (myImage)
            {
                FieldProperties properties = myMetadata.GetFieldProperties(fieldToken);
                if (properties.Rva > 0)
                {
                    int addr = myPeFile.RvaToVa(properties.Rva);
                    if (addr > 0)
                        return new StreamBinaryReader(myImage, addr).ReadBytes(valueSize);
                }
            }
            return null;
        }
    }
}
