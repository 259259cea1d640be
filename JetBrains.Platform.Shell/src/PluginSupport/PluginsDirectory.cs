/*
 * Collects plugins and discovery records from every IPluginSource when constructed and exposes
 * them. Sources are asked in their enumeration order, and their results are appended without
 * removing duplicates. Record is an immutable message with a kind, a sender and an optional
 * exception, compared by value.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.UI.RichText;

namespace JetBrains.Application.PluginSupport
{
  /// <summary>
  /// Provides access to discovered plugins.
  /// </summary>
  [EnvironmentComponent(Sharing.Product)]
  public class PluginsDirectory
  {
    /// <summary>
    /// Reflects discovery process.
    /// </summary>
    [NotNull] public readonly List<Record> InfoRecords;

    /// <summary>
    /// Discovered plugins.
    /// </summary>
    private readonly List<Plugin> myPlugins;

    public PluginsDirectory(IEnumerable<IPluginSource> pluginSources)
    {
      myPlugins = new List<Plugin>();
      InfoRecords = new List<Record>();

      foreach (var source in pluginSources)
      {
        var discovered = source.DiscoverPluginSourceInfo();

        foreach (var pluginSourceInfo in discovered)
        {
          myPlugins.AddRange(pluginSourceInfo.Plugins);
          InfoRecords.AddRange(pluginSourceInfo.Records);
        }
      }
    }

    /// <summary> All discovered plugins. </summary>
    [NotNull]
    public IEnumerable<Plugin> Plugins
    {
      get { return myPlugins; }
    }

    public class Record : IEquatable<Record>
    {
      #region Implementation of IEquatable<Record>

      public bool Equals(Record other)
      {
        if (ReferenceEquals(null, other))
          return false;
        if (ReferenceEquals(this, other))
          return true;
        // Equality uses kind, message and sender; the exception is ignored, so two records that
        // differ only in it are equal.
        return Equals(other.Kind, Kind) && Equals(other.Message, Message) && Equals(other.Sender, Sender);
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(null, obj))
          return false;
        if (ReferenceEquals(this, obj))
          return true;
        // The exact type check means an instance of a subclass never equals a plain Record.
        if (obj.GetType() != typeof (Record))
          return false;
        return Equals((Record) obj);
      }

      public override int GetHashCode()
      {
        unchecked
        {
          // Unchecked arithmetic lets the multiply by 397 wrap on overflow instead of throwing.
          // Message and Sender cannot be null here because the constructor rejects them.
          int result = Kind.GetHashCode();
          result = (result * 397) ^ Message.GetHashCode();
          result = (result*397) ^ Sender.GetHashCode();
          return result;
        }
      }

      public static bool operator ==(Record left, Record right)
      {
        return Equals(left, right);
      }

      public static bool operator !=(Record left, Record right)
      {
        return !Equals(left, right);
      }

      #endregion

      public RecordKind Kind { get; private set; }

      public RichText Message { get; private set; }

      /// <summary>
      /// Reports sender that caused this record to appear. E.g. PluginLoader
      /// </summary>
      public string Sender { get; private set; }

      public Exception Exception { get; private set; }

      public Record(RecordKind kind, [NotNull] string sender, [NotNull] RichText message, Exception exception = null)
      {
        if (sender == null) throw new ArgumentNullException("sender");
        if (message == null) throw new ArgumentNullException("message");
        Kind = kind;
        Message = message;
        Exception = exception;
        Sender = sender;
      }
    }

    public enum RecordKind
    {
      Info = 0,
      Warning = 1,
      Error = 2
    }
  }
}
