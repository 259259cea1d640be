/*
 * Adapts an entries-based settings storage to stream input and output in XML. On load, it hands
 * the storage a factory that reads entries from a caller-supplied stream. On save, it runs
 * EntriesWriter against the existing stream and the output stream, using a counting logger. The
 * other common members forward unchanged to the wrapped storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Application.Settings.Storage.Persistence
{
  public class SettingsStorageXmlStreamSerialization
    : ISettingsStorageStreamSerialization, ISettingsStorageSerializationCommon
  {
    private readonly ISettingsStorageEntriesSerialization myStorage;

    public SettingsStorageXmlStreamSerialization(Lifetime lifetime, ISettingsStorageEntriesSerialization storage)
    {
      this.myStorage = storage;
    }

    void ISettingsStorageStreamSerialization.Load(SettingsStorageLoadFlag flag, [NotNull] Action<Action<Stream>> FWithStream, [NotNull] ILogger logger)
    {
      if (FWithStream == null)
        throw new ArgumentNullException("FWithStream");
      if (logger == null)
        throw new ArgumentNullException("logger");
      // The storage decides whether and when to invoke this factory; entries are read only inside
      // it.
      myStorage.Load(flag, () =>
      {
        EntriesReader enreader = new EntriesReader(logger);
        // Entry positions are dropped on load. A null stream skips XML reading, so the reader
        // returns whatever entries it holds without parsing.
        FWithStream(streamOrNull => streamOrNull.WithNotNull(stream => XmlReaderEx.ReadXml(stream, SettingsStorageXmlHelpers.XmlReaderSettingsRecommended, xmlreader => enreader.Run(xmlreader, EntriesReader.EntryPositionsFlag.Drop))));
        return enreader.Entries;
      });
    }

    EntriesWriter.RunResult? ISettingsStorageStreamSerialization.Save(
      [NotNull] Action<Action<Stream>> FWithReadStream,
      [NotNull] Action<Action<Stream>> FWithWriteStream,
      [NotNull] ILogger loggerForReading,
      [NotNull] ILogger loggerForWriting)
    {
      if (FWithReadStream == null)
        throw new ArgumentNullException("FWithReadStream");
      if (FWithWriteStream == null)
        throw new ArgumentNullException("FWithWriteStream");
      if (loggerForReading == null)
        throw new ArgumentNullException("loggerForReading");
      if (loggerForWriting == null)
        throw new ArgumentNullException("loggerForWriting");
      // This stays null if myStorage.Save never invokes the callback, and the caller then receives
      // null.
      EntriesWriter.RunResult? result = null;
      myStorage.Save(entries =>
      {
        // Wrapping the writing logger lets this callback see whether loud exceptions were logged
        // during the write.
        CountingLogger logger = new CountingLogger(loggerForWriting);
        result = EntriesWriter.Run(entries,
          FWithReadXmlReader => FWithReadStream(stream =>
          {
            // A missing read stream still invokes the reader callback with null, so writing can
            // proceed without existing content.
            if (stream != null)
              XmlReaderEx.ReadXml(stream, SettingsStorageXmlHelpers.XmlReaderSettingsRecommended, FWithReadXmlReader);
            else
              FWithReadXmlReader(null);
          }),
          FWithWriteXmlWriter => FWithWriteStream(stream =>
          {
            XmlWriterEx.WriteXml(stream, SettingsStorageXmlHelpers.XmlWriterSettingsRecommended, FWithWriteXmlWriter);
          }), loggerForReading, logger);
        // The callback returns true only when no loud exceptions were counted; myStorage.Save
        // decides how to use that.
        return !logger.IsWithLoudExceptions;
      });
      return result;
    }

    /// <summary>
    /// These members delegate directly to the wrapped entries storage.
    /// </summary>
    string ISettingsStorageSerializationCommon.Name
    {
      get { return myStorage.Name; }
    }

    Dictionary<string, object> ISettingsStorageSerializationCommon.GetInMemoryChangesDiffCopy()
    {
      return myStorage.GetInMemoryChangesDiffCopy();
    }

    IProperty<bool> ISettingsStorageSerializationCommon.IsDirty
    {
      get { return myStorage.IsDirty; }
    }

    bool? ISettingsStorageSerializationCommon.IsEmpty
    {
      get { return myStorage.IsEmpty; }
    }
  }
}
