/*
 * Interns assembly name strings through one DataIntern pool per instance of this component, so
 * equal names can come back as a shared instance.
 */
using JetBrains.Application;
using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel
{
  [SolutionInstanceComponent]
  public class AssemblyNamesInterner
  {
    public string Intern(string value)
    {
      return myDataIntern.Intern(value);
    }

    private readonly DataIntern<string> myDataIntern = new DataIntern<string>();
  }
}
