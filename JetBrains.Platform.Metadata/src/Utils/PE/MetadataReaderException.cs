/*
 * Thrown by the PE and metadata parsers when a header magic, version, stream name or RVA in the
 * input is invalid.
 */
using System;
using System.Runtime.Serialization;

namespace JetBrains.Metadata.Utils.PE
{
    public class MetadataReaderException : Exception
    {
        public MetadataReaderException() : base()
        {
        }

        public MetadataReaderException(string message) : base(message)
        {
        }

        public MetadataReaderException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected MetadataReaderException(SerializationInfo info, StreamingContext context) : base (info, context)
        {            
        }
    }
}
