/*
 * Records timed activities from any number of threads into one shared binary temporary file. A
 * thread first calls GetEndpoint, which creates the writer the first time it is needed, writes a
 * thread record once per thread and caches one endpoint per managed thread id. StartActivity on
 * that endpoint returns a disposable token, and disposing it writes an activity record. The writer
 * and the thread map are shared static state used under myLock, while each endpoint's slot array
 * and count are changed without locking.
 */
#define JET_MODE_ASSERT
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.ActivityCollector {
  /// <summary>
  /// Utility class to track program activity (standard ReSharper mechanism of tracking assumes that all activity begins 
  /// in one thread of Visual Studio). Each thread gets its own endpoint; records of all threads are written to a common 
  /// temporary file. A record contains the start and end time of the operation, id of thread and key of the activity performed.
  /// </summary>
  [ThreadUnsafe, Obsolete ("No usages in ReSharper")]
  public static class ActivityCollector {
    
    /// <summary>
    /// Tag bytes that open each record. A thread record is tag, int thread id, string name; an
    /// activity record is tag, int thread id, start and end as DateTime.ToBinary longs, then the
    /// key name.
    /// </summary>
    private const byte THREAD_RECORD_ID = 1;
    private const byte ACTIVITY_RECORD_ID = 2;

    private static readonly object myLock = new object();
    private static readonly Dictionary<int, ActivityEndpoint> myRegisteredThreads = new Dictionary<int, ActivityEndpoint>();

    private static BinaryWriter myBinaryWriter;

    /// <summary>
    /// Returns the cached endpoint for the calling thread. On a thread's first call it makes sure
    /// the file exists and writes that thread's record before caching the new endpoint.
    /// </summary>
    public static ActivityEndpoint GetEndpoint() {
      lock (myLock) {
        int threadId = Thread.CurrentThread.ManagedThreadId;
        ActivityEndpoint cachedEndpoint;
        if (myRegisteredThreads.TryGetValue(threadId, out cachedEndpoint))
          return cachedEndpoint;
        EnsureWriter();
        EnsureThread();

        // The endpoint is cached after EnsureThread has run, so the ContainsKey check in
        // EnsureThread skips the record on later calls from this thread.
        return (myRegisteredThreads[threadId] = new ActivityEndpoint());
      }
    }

    public static void Flush() {
      // The writer only exists after a first GetEndpoint call, so Flush needs one to have
      // happened.
      myBinaryWriter.Flush();
    }

    /// <summary>
    /// Tracks up to BUFFER_SIZE open activities in fixed slots, where a slot is free while its Name
    /// is null.
    /// </summary>
    public class ActivityEndpoint {
      
      private const int BUFFER_SIZE = 100;
      private readonly Activity[] myCurrentActivitites = new Activity[BUFFER_SIZE];
      private int myCurrentActivitiesCount = 0;

      /// <summary>
      /// A token with no endpoint, so disposing it does nothing and an activity started over the
      /// limit is never recorded.
      /// </summary>
      private static readonly ActivityToken ourDummyToken = new ActivityToken(null, -1);

      public IDisposable StartActivity(Key name) {

        // With all 100 slots taken the call still succeeds, but it hands back the no-op token.
        if (myCurrentActivitiesCount == BUFFER_SIZE)
        {
          return ourDummyToken;
        }
        
        // Slots are freed in any order when tokens are disposed, so the first free slot has to be
        // found by scanning.
        for (int i = 0; i < myCurrentActivitites.Length; i++) {
          if (myCurrentActivitites[i].Name == null) {
            ++myCurrentActivitiesCount;
            myCurrentActivitites[i].StartTime = DateTime.Now;
            myCurrentActivitites[i].Name = name;
            
            return new ActivityToken(this, i);
          }
        }

        // Reached only when the count is below the limit but no slot has a null Name, meaning the
        // count and the slots disagree.
        throw new ApplicationException("Activity endpoint state corruption");
      }

      /// <summary>
      /// Stamps the end time and writes the record. Setting Name to null then frees the slot for
      /// the next StartActivity.
      /// </summary>
      private void EndActivity(int index) {
        myCurrentActivitites[index].EndTime = DateTime.Now;
        WriteActivity(myCurrentActivitites[index]);
        myCurrentActivitites[index].Name = null;
        --myCurrentActivitiesCount;
      }

      /// <summary>
      /// Remembers the slot index so that Dispose ends exactly the activity that StartActivity
      /// filled.
      /// </summary>
      private class ActivityToken : IDisposable {
        private readonly ActivityEndpoint myEndpoint;
        private readonly int myActivityIndex;

        public ActivityToken(ActivityEndpoint endpoint, int activityIndex) {
          myEndpoint = endpoint;
          myActivityIndex = activityIndex;
        }

        public void Dispose() {
          if (myEndpoint != null)
            myEndpoint.EndActivity(myActivityIndex);
        }
      }
    }

    private struct Activity {
      public Key Name;
      public DateTime StartTime;
      public DateTime EndTime;
    }

    #region Core

    /// <summary>
    /// Creates the writer once over an exclusively opened temporary file. Callers hold myLock.
    /// </summary>
    private static void EnsureWriter() {
      if (myBinaryWriter != null)
        return;
      FileSystemPath temporaryFile =
        FileSystemDefinition.CreateTemporaryFile(null, ".txt", "Resharper_ActivityCollector", null);
      Stream writerStream = temporaryFile.OpenFileForWritingExclusive();
      myBinaryWriter = new BinaryWriter(writerStream);
    }

    /// <summary>
    /// Writes a thread record for the calling thread unless its id is already in the endpoint map.
    /// </summary>
    private static void EnsureThread() {
      int threadId = Thread.CurrentThread.ManagedThreadId;
      if (myRegisteredThreads.ContainsKey(threadId))
        return;
      RegisterThread(threadId, Thread.CurrentThread.Name);
    }

    private static void RegisterThread(int id, string name) {
      myBinaryWriter.Write(THREAD_RECORD_ID);
      myBinaryWriter.Write(id);
      // A thread without a name is written as an empty string.
      myBinaryWriter.Write(name ?? string.Empty);
    }

    /// <summary>
    /// Runs under myLock because endpoints on different threads share one writer. The thread id
    /// recorded is that of the thread disposing the token.
    /// </summary>
    private static void WriteActivity(Activity activity) {
      lock (myLock) {
        EnsureWriter();
        EnsureThread();

        myBinaryWriter.Write(ACTIVITY_RECORD_ID);
        myBinaryWriter.Write(Thread.CurrentThread.ManagedThreadId);
        myBinaryWriter.Write(activity.StartTime.ToBinary());
        myBinaryWriter.Write(activity.EndTime.ToBinary());
        myBinaryWriter.Write(activity.Name.Name);
      }
    }

    #endregion
  }

  /// <summary>
  /// Wraps the name that is written into each activity record, so Name must not be null when an
  /// activity ends.
  /// </summary>
  public class Key {
    private readonly string myName;

    public string Name {
      get { return myName; }
    }

    public Key(string name){
      myName = name;
    }

  }
}
