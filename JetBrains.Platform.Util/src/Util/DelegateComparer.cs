/*
 * Adapts a two-object delegate into a non-generic IComparer whose Compare just forwards both
 * arguments to it.
 */
using System.Collections;

namespace JetBrains.Util {

  public class DelegateComparer :  IComparer {

    public delegate int Comparison(object left, object right);
    private readonly Comparison myComparison;

    public DelegateComparer(Comparison comparison) {
      myComparison = comparison;
    }


    public int Compare(object x, object y) {
      return myComparison(x, y);
    }
  }
}
