/*
 * Random source for tests that adds generators for booleans, colors, enums, sizes, strings and
 * styled rich text, plus Repeat helpers that feed an action fixed edge cases and then random
 * values. Unless another seed is given, each instance starts from the same seed, so a run repeats
 * exactly. GetRandomValues supplies the per-type sequences that Repeat<T> and RepeatPush consume.
 * The Next overrides reject empty ranges, which the generators inherit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.Tests;

namespace JetBrains.Tests
{
  public class TestRandom : Random
  {
    public const int Seed = 239;

    /// <summary>
    /// Reused by NextString and cleared before and after each use, so no text carries over between
    /// calls.
    /// </summary>
    readonly StringBuilder myNextStringBuilder = new StringBuilder();

    public TestRandom(int seed) : base(seed)
    {
    }

    public TestRandom() : base(Seed)
    {
    }

    public static TestRandom CreateWithRandomSeed()
    {
      return new TestRandom(new Random().Next());
    }

    /// <summary>
    /// Dispatches on T to a typed sequence and casts it; only int, bool and string are supported,
    /// and any other type throws NotSupportedException.
    /// </summary>
    public IEnumerable<T> GetRandomValues<T>()
    {
      if (typeof(T) == TypeOf.Int32)
      {
        return GetRandomValues_Int32().Cast<T>();
      }

      if (typeof(T) == TypeOf.Boolean)
      {
        return GetRandomValues_Boolean().Cast<T>();
      }

      if (typeof(T) == TypeOf.String)
      {
        return GetRandomValues_String().Cast<T>();
      }

      throw new NotSupportedException(string.Format("You're welcome to write an implementation for {0} ;-)", typeof(T).Name));
    }

    /// <summary>
    /// Returns random Boolean value
    /// </summary>
    public bool NextBool()
    {
      return Next(2) != 0;
    }

    public Color NextColor()
    {
      uint color = 0;

      // Four random bytes are shifted in as alpha, red, green and blue: bytes 0x12, 0x34, 0x56,
      // 0x78 give 0x12345678, so alpha is random too.
      for (int i = 0; i < 4; i++)
      {
        color <<= 8;
        color |= (uint)Next(256);
      }

      return Color.FromArgb((int)color);
    }

    public T NextEnum<T>()
    {
      var values = Enum.GetValues(typeof(T));

      return (T)values.GetValue(Next(values.Length));
    }

    public RichText NextRichText(int min, int max, out string text)
    {
      RichText rich = RichText.Empty;
      int numChars = Next(min, max);

      var sb = new StringBuilder();
      while (sb.Length < numChars)
      {
        // The +1 keeps the exclusive upper bound above zero and lets one chunk fill the rest: with
        // 10 wanted and 4 present, count is 7 and the chunk has 0 to 6 characters.
        int count = numChars - sb.Length + 1;
        var list = NextString(0, count);
        sb.Append(list);
        rich.Append(list, NextTextStyle());
      }

      text = sb.ToString();
      return rich;
    }

    public RichText NextRichText(int min, int max)
    {
      string unusedText;
      return NextRichText(min, max, out unusedText);
    }

    public RichText NextRichText(int max)
    {
      string unusedText;
      return NextRichText(0, max, out unusedText);
    }

    public Size NextSize(int min, int max)
    {
      return new Size(Next(min, max), Next(min, max));
    }

    public Size[] NextSizes(int minLen, int maxLen, int minDim, int maxDim)
    {
      var result = new Size[Next(minLen, maxLen)];
      for (var i = 0; i < result.Length; i++)
      {
        result[i] = NextSize(minDim, maxDim);
      }
      return result;
    }

    public string NextString(int min, int max)
    {
      myNextStringBuilder.Length = 0;
      int len = Next(min, max);

      for (int i = 0; i < len; i++)
      {
        // Characters run from 32 to 127, because the upper bound of Next is exclusive.
        myNextStringBuilder.Append((char)Next(32, 128));
      }

      string result = myNextStringBuilder.ToString();
      myNextStringBuilder.Length = 0;

      return result;
    }

    public string NextString()
    {
      return NextString(0, TestLimits.StringLength);
    }

    public TextStyle NextTextStyle()
    {
      return new TextStyle((FontStyle)Next(16), NextColor(), NextColor(),
                            (TextStyle.EffectStyle)Next(4), NextColor());
    }

    /// <summary>
    /// null is passed only when nullable is true; after the fixed cases, TestLimits.Repeat adds 16
    /// random strings.
    /// </summary>
    public void Repeat(bool nullable, Action<string> action)
    {
      if (nullable)
      {
        action(null);
        action(null);
        action(null);
      }

      action("");
      action(" ");

      if (nullable)
        action(null);

      action("");
      action("");
      action("");

      TestLimits.Repeat(() => action(NextString()));
    }

    public void Repeat(Action<int> action)
    {
      action(0);
      action(0);

      action(1);
      action(1);
      action(-1);

      action(2);

      action(0);
      action(0);
      action(255);

      action(int.MinValue);
      action(int.MaxValue);

      // Base Random.Next() yields only non-negative values, so negative inputs come solely from
      // the fixed cases above.
      TestLimits.Repeat(() => action(Next()));
    }
        
    public void Repeat<T>([NotNull] Action<T> action)
    {
      if (action == null) throw new ArgumentNullException("action");

      GetRandomValues<T>().ForEach(action);
    }

    public void RepeatPush<T>([NotNull] Func<T, IDisposable> action)
    {
      if (action == null) throw new ArgumentNullException("action");

      // Each IDisposable returned by action goes into the collection, which is disposed when the
      // block ends, after every value has been pushed.
      using (var disposables = new Disposables(false))
      {
        GetRandomValues<T>().ForEach(t => disposables.Add(action(t)));
      }
    }

    private IEnumerable<bool> GetRandomValues_Boolean()
    {
      var specials = new[] { true, true, true, false, false };
      // Enumeration is deferred, so each pass over the result draws fresh random values; 5
      // specials plus 16 randoms give 21 values.
      return specials.Concat(Enumerable.Repeat(false, TestLimits.RandomTryIterations).Select(_ => NextBool()));
    }

    private IEnumerable<int> GetRandomValues_Int32()
    {
      // 17 fixed edge values, among them the int, sbyte and short bounds, come before the random
      // ones, for 33 values in all.
      var specials = new[] { 0, 0, 1, 1, -1, 2, 0, 0, 255, int.MinValue, int.MaxValue, -128, 127, -32768, 32767, 0, 0xffff, };
      var randoms = Enumerable.Repeat(0, TestLimits.RandomTryIterations).Select(_ => Next());

      return specials.Concat(randoms);
    }

    private IEnumerable<string> GetRandomValues_String()
    {
      var specials = new string[] { null, null, null, "", " ", null, "", "", "" , "\n", "\r\n",  };
      var randoms = Enumerable.Repeat("", TestLimits.RandomTryIterations).Select(_ => NextString());

      return specials.Concat(randoms);
    }

    public override int Next(int minValue, int maxValue)
    {
      // Base Random returns minValue when both bounds are equal; here an empty range throws, so
      // NextString(0, 0) fails.
      if (minValue >= maxValue) throw new ArgumentException("The range is empty.");

      return base.Next(minValue, maxValue);
    }

    public override int Next(int maxValue)
    {
      // Base Random.Next(0) returns 0; here zero or a negative bound throws, so NextEnum on an
      // enum with no values fails as well.
      if (maxValue <= 0) throw new ArgumentOutOfRangeException("maxValue", maxValue, "The upper limit must be positive.");

      return base.Next(maxValue);
    }
  }
}
