/*
 * Keeps a stack of pending log blocks, so a block's opening is written only once something is
 * logged inside it, unless the verbosity turns empty-block filtering off. Push adds an unopened
 * entry. LeafAction opens every entry still unopened before it runs the logged action. Pop removes
 * the top entry and runs its close action only if that entry was opened. Push and Pop are expected
 * to pair by name.
 */
namespace JetBrains.BuildServer.MSBuildLoggers.Logging
{
  using System;
  using System.Collections.Generic;
  using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
  using JetBrains.Container;
  using log4net;

  public class MSBuildLogFilter : IMSBuildLogFilter, IDisposable
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public delegate void LogAction();

    private class ConditionalMSbuildMessage
    {
      private bool myShouldLog;
      private readonly string myName;
      private readonly LogAction myOpen;

      public ConditionalMSbuildMessage(bool shouldLog, string name, LogAction open)
      {
        myShouldLog = shouldLog;
        myName = name;
        myOpen = open;
      }

      public string Name
      {
        get { return myName; }
      }

      /// <summary>
      /// Sets the flag before calling open, so each block's open action runs at most once.
      /// </summary>
      public void EnsureOpenBlock()
      {
        if (!myShouldLog)
        {
          myShouldLog = true;
          myOpen();
        }
      }

      public void CloseIfNeeded(LogAction close)
      {
        if (myShouldLog)
          close();
      }
    }

    private readonly MSBuildVerbosity myVerbosity;
    private readonly MSBuildLoggingKey myKey;
    private readonly List<ConditionalMSbuildMessage> myConditioanlLoggers = new List<ConditionalMSbuildMessage>();

    public MSBuildLogFilter(MSBuildVerbosity verbosity, MSBuildLoggingKey key)
    {
      myVerbosity = verbosity;
      myKey = key;
    }


    /// <summary>
    /// Entries start unopened; when FilterEmptyBlocks is off, the flush opens them at once.
    /// </summary>
    public void Push(string name, LogAction open)
    {
      myConditioanlLoggers.Add(new ConditionalMSbuildMessage(false, name, open));
      if (!myVerbosity.FilterEmptyBlocks)
      {
        FlushStack();
      }
    }

    public void FlushStack()
    {
      LeafAction(delegate {});
    }

    public void Dispose()
    {
      FlushStack();
    }

    public void LeafAction(LogAction action)
    {
      // Walks in insertion order, so outer blocks open before inner ones.
      foreach (var messager in myConditioanlLoggers)
      {
        messager.EnsureOpenBlock();
      }
      action();
    }

    public void Pop(string name, LogAction close)
    {
      var size = myConditioanlLoggers.Count;
      if (size == 0)
      {
        LOG.WarnFormat("MSBuild logging failed: expected {0}, but was empty in [{1}]", name, myKey);
      }
      else
      {
        var message = myConditioanlLoggers[size - 1];
        if (message.Name != name)
        {
          LOG.WarnFormat("MSBuild logging failed: expected {0}, but was {1} in [{2}]", name, message.Name, myKey);
        }
        // A name mismatch is only warned about; the top entry is still removed and closed as
        // usual.
        myConditioanlLoggers.RemoveAt(size - 1);
        message.CloseIfNeeded(close);
      }
    }
  }
}
