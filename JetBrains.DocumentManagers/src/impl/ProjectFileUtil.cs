using System;
using System.IO;
using System.Text;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.DocumentManagers.impl
{
  public static class ProjectFileUtil
  {
    /// <summary>
    /// The text of the project file, in the encoding its byte order mark tells (else the default
    /// one). A file that cannot be opened (missing, no access) reads as empty text, and
    /// <paramref name="encoding"/> is then null.
    /// </summary>
    [NotNull]
    public static string ReadTextFromFile([NotNull] IProjectFile projectFile, out Encoding encoding)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      using (Stream stream = projectFile.CreateReadStream())
      {
        if (stream == null)
        {
          encoding = null;
          return string.Empty;
        }
        return DocumentUtil.ReadText(stream, true, out encoding);
      }
    }
  }
}
