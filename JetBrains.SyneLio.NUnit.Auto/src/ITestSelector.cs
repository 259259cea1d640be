/*
 * Contract for choosing a test runner plugin name from referenced assembly names.
 */
using System.Reflection;
using JetBrains.SyneLio.NUnitCommon;

namespace JetBrains.SyneLio.NUnit.Auto
{
  public interface ITestSelector : IPriority
  {
    string Plugin(AssemblyName[] references);
  }
}
