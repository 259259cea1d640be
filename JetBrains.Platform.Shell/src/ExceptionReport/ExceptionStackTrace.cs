/*
 * Turns a parsed exception into a sequence of frame ids plus its messages, and decides whether two
 * such reports describe the same problem. Equals compares FrameIds first and then each message
 * pair by position. Each comparison rejects sequences whose lengths differ more than twofold
 * before running FastIntDiffProvider.GetSimilarityFast with the linear weighting. Messages are
 * stored both as text and as arrays of character codes, so they can go through the same integer
 * diff as frame ids. FrameIds is not set by the constructor, so it must be filled, as the parser
 * does, before Equals is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util.Diff;

namespace JetBrains.Application.ExceptionReport
{
  public class ExceptionStackTrace : IEquatable<ExceptionStackTrace>
  {
    public ExceptionStackTrace()
    {
      Frames = new List<ExceptionStackFrame>();
      ExceptionClasses = new List<string>();
      ExceptionMessages = new List<string>();
      myProvider = new FastIntDiffProvider();
      mySimilarityProvider = new LinearWeightedSimilarityProvider();
      ExceptionMessagesRaw = new List<int[]>();
    }

    public List<ExceptionStackFrame> Frames { get; set; }
    /// <summary>
    /// Frame ids in frame order. Equality compares this array, not Frames, so the two must describe
    /// the same frames.
    /// </summary>
    public int[] FrameIds { get; set; }
    public List<string> ExceptionClasses { get; set; }
    protected List<string> ExceptionMessages { get; set; }
    /// <summary>
    /// One character-code array per entry in ExceptionMessages, kept in the same order by
    /// AddExceptionMessage.
    /// </summary>
    protected List<int[]> ExceptionMessagesRaw { get; set; }

    public void AddExceptionMessage(string message)
    {
      ExceptionMessages.Add(message);
      ExceptionMessagesRaw.Add(message.Select(ch => (int) ch).ToArray());
    }

    public int ExceptionMessagesCount()
    {
      return ExceptionMessages.Count;
    }

    public bool Equals(ExceptionStackTrace other)
    {
      return CheckStackTraceEquality(other) &&
        CheckMessageEquality(other);
    }

    /// <summary>
    /// Equal only if the longer sequence is at most twice the shorter and the weighted similarity
    /// exceeds 97. Example: 10 frames against 25 gives a ratio of 2.5, so the result is false
    /// without any diff.
    /// </summary>
    private bool CheckStackTraceEquality(ExceptionStackTrace other)
    {
      if ((double) Math.Max(FrameIds.Length, other.FrameIds.Length) /
        Math.Min(FrameIds.Length, other.FrameIds.Length) > 2.0)
      {
        return false;
      }
      return myProvider.GetSimilarityFast(FrameIds,
        other.FrameIds,
        mySimilarityProvider) > 97.0;
    }

    /// <summary>
    /// Requires the same number of messages, and each pair by position must be within a factor of
    /// two in length and at least 90 similar. Two traces with no messages pass.
    /// </summary>
    private bool CheckMessageEquality(ExceptionStackTrace other)
    {
      if (ExceptionMessagesRaw.Count != other.ExceptionMessagesRaw.Count)
        return false;
      if (ExceptionMessagesRaw.Count == 0)
        return true;
      for (int index = 0; index < ExceptionMessagesRaw.Count; index++)
      {
        int[] this_messageRaw = ExceptionMessagesRaw[index];
        int[] other_messageRaw = other.ExceptionMessagesRaw[index];

        if ((double) Math.Max(this_messageRaw.Length, other_messageRaw.Length) /
          Math.Min(this_messageRaw.Length, other_messageRaw.Length) > 2.0)
        {
          return false;
        }
        if (myProvider.GetSimilarityFast(this_messageRaw,
          other_messageRaw,
          mySimilarityProvider) < 90.0)
        {
          return false;
        }
      }

      return true;
    }

    private readonly FastIntDiffProvider myProvider;
    private readonly IWeightedSimilarityProvider mySimilarityProvider;

    /// <summary>
    /// Weights earlier positions more, by a factor of 1.1 per step, scaled so all k weights add up
    /// to 100. Example for k = 3: Sum is 1.331 + 1.21 + 1.1 = 3.641, w0 is about 27.46, and the
    /// weights are about 36.56, 33.23 and 30.21.
    /// </summary>
    public class LinearWeightedSimilarityProvider : IWeightedSimilarityProvider
    {
      public double EvaluateW0(int k)
      {
        return 100.0/Sum(k);
      }

      private static double Sum(int k)
      {
        double sum = 0.0;
        for (int i = 0; i < k; i++)
        {
          sum += Math.Pow(1.1, k - i);
        }
        return sum;
      }

      public double FrameWeight(int k, int i, double w0)
      {
        return w0*Math.Pow(1.1, k - i);
      }
    }

    /// <summary>
    /// Gives each of the k positions the weight 100 / k, so four elements weigh 25 each.
    /// </summary>
    public class EquallyWeightedSimilarityProvider : IWeightedSimilarityProvider
    {
      public double EvaluateW0(int k)
      {
        return 100.0/k;
      }

      public double FrameWeight(int k, int i, double w0)
      {
        return w0;
      }
    }

    /// <summary>
    /// Scores a diff from 0 to 100 by summing the weights of the elements that lie in Same
    /// fragments, once for the old sequence and once for the new, and averaging the two sums.
    /// Example with equal weights: old length 2 and new length 4, with two elements matching, gives
    /// 100 on the old side and 50 on the new side, so the result is 75.
    /// </summary>
    public static double GetSimilarity(IList<DiffFragment> fragments,
      int oldLength,
      int newLength,
      IWeightedSimilarityProvider similarityProvider)
    {
      double w0_exception = similarityProvider.EvaluateW0(oldLength);
      var weightedOld = new double[oldLength];
      for (int k = 1; k <= oldLength; k++)
      {
        weightedOld[k - 1] = similarityProvider.FrameWeight(oldLength, k - 1, w0_exception);
      }

      double w0_submitted = similarityProvider.EvaluateW0(newLength);
      var weightedNew = new double[newLength];
      for (int i = 1; i <= newLength; i++)
      {
        weightedNew[i - 1] = similarityProvider.FrameWeight(newLength, i - 1, w0_submitted);
      }

      double similarityToException = 0;
      int indexOld = 0;

      double similarityToSubmitted = 0;
      int indexNew = 0;
      foreach (var fragment in fragments)
      {
        // The range is used only as a counter. Each old element advances indexOld and adds its
        // weight only in Same fragments. The fragments must cover both sequences in order, or the
        // indexes drift away from the weight arrays.
        foreach(var ignore in Enumerable.Range(fragment.RangeOld.StartOffset, fragment.RangeOld.Length))
        {
          if (fragment.Type == DiffFragmentType.Same)
          {
            similarityToException += weightedOld[indexOld];
          }
          indexOld++;
        }
        foreach (var ignore in Enumerable.Range(fragment.RangeNew.StartOffset, fragment.RangeNew.Length))
        {
          if (fragment.Type == DiffFragmentType.Same)
          {
            similarityToSubmitted += weightedNew[indexNew];
          }
          indexNew++;
        }
      }

      return (similarityToSubmitted + similarityToException)/2;
    }


    public interface IWeightedSimilarityProvider
    {
      double EvaluateW0(int length);
      double FrameWeight(int length, int index, double w0);
    }
  }
}
