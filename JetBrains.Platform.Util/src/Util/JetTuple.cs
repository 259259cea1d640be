/*
 * Mutable tuple classes of one to four items, exposed as properties A to D. The static JetTuple
 * class has Of overloads that infer the type arguments, so JetTuple.Of(1, "x") gives JetTuple<int,
 * string>. Equality is not overridden, so two tuples compare by reference.
 */
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class JetTuple<TA>
  {
    public JetTuple(TA a)
    {
      A = a;
    }


    public TA A { get; set; }


    public override string ToString()
    {
      // String concatenation prints a null item as empty text, so a null A gives "[]".
      return "[" + A + "]";
    }
  }


  public class JetTuple<TA, TB>
  {
    public JetTuple(TA a, TB b)
    {
      A = a;
      B = b;
    }


    public TA A { get; set; }


    public TB B { get; set; }


    public override string ToString()
    {
      // Items are joined with ", " inside brackets; JetTuple.Of(1, (string)null) prints "[1, ]".
      return "[" + A + ", " + B + "]";
    }
  }



  public class JetTuple<TA, TB, TC>
  {
    public JetTuple(TA a, TB b, TC c)
    {
      A = a;
      B = b;
      C = c;
    }


    public TA A { get; set; }


    public TB B { get; set; }


    public TC C { get; set; }


    public override string ToString()
    {
      return "[" + A + ", " + B + ", " + C + "]";
    }
  }



  public class JetTuple<TA, TB, TC, TD>
  {
    public JetTuple(TA a, TB b, TC c, TD d)
    {
      // Assignment order has no effect, because each assignment only sets its own auto-property.
      D = d;
      A = a;
      B = b;
      C = c;
    }


    public TA A { get; set; }


    public TB B { get; set; }


    public TC C { get; set; }


    public TD D { get; set; }


    public override string ToString()
    {
      return "[" + A + ", " + B + ", " + C + ", " + D + "]";
    }
  }



  public static class JetTuple
  {
    [NotNull]
    public static JetTuple<TA> Of<TA>(TA a)
    {
      return new JetTuple<TA>(a);
    }


    [NotNull]
    public static JetTuple<TA, TB> Of<TA, TB>(TA a, TB b)
    {
      return new JetTuple<TA, TB>(a, b);
    }


    [NotNull]
    public static JetTuple<TA, TB, TC> Of<TA, TB, TC>(TA a, TB b, TC c)
    {
      return new JetTuple<TA, TB, TC>(a, b, c);
    }


    [NotNull]
    public static JetTuple<TA, TB, TC, TD> Of<TA, TB, TC, TD>(TA a, TB b, TC c, TD d)
    {
      return new JetTuple<TA, TB, TC, TD>(a, b, c, d);
    }
  }
}
