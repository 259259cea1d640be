// Stand-in for the IDE's web site project automation interop of its 2008 version (VsWebSite.Interop90): the properties
// object of one file of a web site project (what the IDE gives as the file's browse object), with only the members read.
namespace VsWebSite90
{
  /// <summary>The properties of one file of a web site project.</summary>
  public interface WebFileProperties2
  {
    /// <summary>Whether the file depends upon (is shown under) another file.</summary>
    bool IsDependentFile { get; }

    /// <summary>The name of the code generator run on the file.</summary>
    string CustomTool { get; }

    /// <summary>Whether the file is the output of a code generator.</summary>
    bool IsCustomToolOutput { get; }

    /// <summary>The namespace the code generator puts its output in.</summary>
    string CustomToolNamespace { get; }

    /// <summary>The file name of the code generator's output.</summary>
    string CustomToolOutput { get; }
  }
}
