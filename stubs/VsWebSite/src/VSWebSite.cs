// Stand-in for the IDE's web site project automation interop (VsWebSite.Interop): the automation object of a web
// site project (EnvDTE.Project.Object of such a project), its properties, its assembly references and their events.
using System.Collections;
using EnvDTE;

namespace VsWebSite
{
  /// <summary>The automation object of a web site project.</summary>
  public interface VSWebSite
  {
    AssemblyReferences References { get; }
    VSWebSiteEvents VSWebSiteEvents { get; }
  }

  /// <summary>The properties object of a web site project (what the IDE hands to property extenders).</summary>
  public interface WebSiteProperties
  {
    /// <summary>The web site's folder.</summary>
    string FullPath { get; }
  }

  /// <summary>The events of a web site project.</summary>
  public interface VSWebSiteEvents
  {
    AssemblyReferencesEvents AssemblyReferencesEvents { get; }
  }

  /// <summary>The assembly references of a web site project.</summary>
  public interface AssemblyReferences : IEnumerable
  {
    /// <summary>Adds a reference to the assembly file.</summary>
    AssemblyReference AddFromFile(string bstrPath);

    /// <summary>Adds a reference to the output of the project.</summary>
    AssemblyReference AddFromProject(Project pProj);
  }

  /// <summary>One assembly reference of a web site project.</summary>
  public interface AssemblyReference
  {
    /// <summary>The referenced assembly's full name.</summary>
    string StrongName { get; }

    /// <summary>The path of the referenced assembly file.</summary>
    string FullPath { get; }

    /// <summary>The project whose output is referenced; null for a reference to an assembly file.</summary>
    Project ReferencedProject { get; }

    /// <summary>Removes the reference from the web site.</summary>
    void Remove();
  }

  public delegate void _dispAssemblyReferencesEvents_ReferenceAddedEventHandler(AssemblyReference pReference);

  public delegate void _dispAssemblyReferencesEvents_ReferenceRemovedEventHandler(AssemblyReference pReference);

  /// <summary>Raised when an assembly reference is added to or removed from a web site.</summary>
  public interface AssemblyReferencesEvents
  {
    event _dispAssemblyReferencesEvents_ReferenceAddedEventHandler ReferenceAdded;
    event _dispAssemblyReferencesEvents_ReferenceRemovedEventHandler ReferenceRemoved;
  }
}
