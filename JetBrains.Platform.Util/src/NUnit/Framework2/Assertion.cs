/*
 * Declares a public class with no members, fields or behavior.
 */
namespace NUnit.Framework2 {
  public class Assertion {
    
  }
}
