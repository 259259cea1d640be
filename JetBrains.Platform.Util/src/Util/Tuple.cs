/*
 * Holds one mutable value in A, and ToString renders it as "[value]".
 */
using System;


namespace JetBrains.Util
{
  public class Tuple<TA>
  {
    public Tuple(TA a)
    {
      A = a;
    }

    public TA A { get; set; }

    public override string ToString()
    {
      return string.Format("[{0}]", A);
    }
  }
}
