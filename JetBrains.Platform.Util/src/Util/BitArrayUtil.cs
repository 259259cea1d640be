/*
 * Turns index lists into a BitArray or bool[] of size count with those indices true; e.g. count 4
 * and {1,3} give false,true,false,true.
 */
using System.Collections;

namespace JetBrains.Util {
  public class BitArrayUtil {
    public static BitArray FromSet(short count, short[] values) {
      var result = new BitArray(count);
      for(int i = 0; i < values.Length; i++) {
        result.Set(values[i], true);
      }
      return result;
    }

    public static bool[] BoolArrayFromSet(short count, short[] values) {
      var result = new bool[count];
      for (int i = 0; i < values.Length; i++) {
        result[values[i]] = true;
      }
      return result;
    }
  }
}
