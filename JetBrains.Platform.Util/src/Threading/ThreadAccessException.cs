using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Threading
{
  /// <summary>
  /// Thrown when a method is executed from an incorrect thread.
  /// </summary>
  public class ThreadAccessException : ApplicationException
  {
    /// <summary>
    /// Null when created with the parameterless constructor.
    /// </summary>
    [CanBeNull] private readonly Thread myThreadDesired;
    [NotNull] private readonly Thread myThreadWrong;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ThreadAccessException"/>.
    /// </summary>
    public ThreadAccessException()
      : base(string.Format("This action cannot be executed on the {0} thread.", Thread.CurrentThread.ToThreadString()))
    {
      // The thread is read at construction, so create the exception on the offending thread, not
      // on a thread that reports it later.
      myThreadWrong = Thread.CurrentThread;
    }

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="ThreadAccessException"/>.
    /// </summary>
    /// <param name="threadDesired">Желаемый поток.</param>
    public ThreadAccessException([NotNull] Thread threadDesired)
      : base(string.Format("This action cannot be executed on the {0} thread. It's only allowed to run on the {1} thread.", Thread.CurrentThread.ToThreadString(), threadDesired.ToThreadString()))
    {
      if (threadDesired == null)
        throw new ArgumentNullException("threadDesired");
      myThreadDesired = threadDesired;
      // Recorded here as well so ThreadWrong matches the thread named in the message.
      myThreadWrong = Thread.CurrentThread;
    }

    /// <summary>
    /// Получает желаемый поток.
    /// </summary>
    [CanBeNull]
    public Thread ThreadDesired
    {
      get { return myThreadDesired; }
    }

    /// <summary>
    /// Получает неверный поток.
    /// </summary>
    [NotNull]
    public Thread ThreadWrong
    {
      get { return myThreadWrong; }
    }
  }
}
