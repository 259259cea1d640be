// Stand-in (stubs/ReSharperEngine): writes an inspection report as XML:
//   <Report ToolsVersion="...">
//     <Information><Solution>path</Solution><InspectionScope><Element Kind="Solution|Project|...">name</Element>...</InspectionScope></Information>
//     <IssueTypes><IssueType Id="..." Severity="..." Description="..." />...</IssueTypes>
//     <Issues><Project Name="..."><Issue TypeId="..." Severity="..." File="path in project" Offset="start-end" Line="n" Message="..." />...</Project>...</Issues>
//   </Report>
// Issue types are those of the issues found; projects and their issues are in name, file, offset order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.ProjectModel;

namespace JetBrains.ReSharper.Daemon.SolutionAnalysis.IssuesSerializer
{
  [SolutionComponent]
  public class IssuesReportWriter
  {
    private readonly ISolution mySolution;

    public IssuesReportWriter(ISolution solution)
    {
      mySolution = solution;
    }

    public void WriteReport([NotNull] TextWriter textWriter, [NotNull] IEnumerable<IProjectModelElement> inspectScope, [NotNull] ICollection<IIssue> issues, [NotNull] Version toolsVersion)
    {
      using (var writer = XmlWriter.Create(textWriter, new XmlWriterSettings {Indent = true}))
      {
        writer.WriteStartElement("Report");
        writer.WriteAttributeString("ToolsVersion", toolsVersion.ToString());

        writer.WriteStartElement("Information");
        writer.WriteElementString("Solution", mySolution.SolutionFilePath.FullPath);
        writer.WriteStartElement("InspectionScope");
        foreach (var element in inspectScope)
        {
          writer.WriteStartElement("Element");
          writer.WriteAttributeString("Kind", element is ISolution ? "Solution" : element is IProject ? "Project" : element.GetType().Name);
          writer.WriteString(element.Name);
          writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteEndElement();

        writer.WriteStartElement("IssueTypes");
        foreach (var id in issues.Select(issue => issue.InspectionId).Distinct().OrderBy(id => id, StringComparer.Ordinal))
        {
          writer.WriteStartElement("IssueType");
          writer.WriteAttributeString("Id", id);
          KeyValuePair<Severity, string> description;
          if (Inspections.Descriptions.TryGetValue(id, out description))
          {
            writer.WriteAttributeString("Severity", description.Key.ToString());
            writer.WriteAttributeString("Description", description.Value);
          }
          writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteStartElement("Issues");
        var byProject = issues.GroupBy(issue => issue.FileWrapper.Project == null ? "" : issue.FileWrapper.Project.Name)
          .OrderBy(group => group.Key, StringComparer.Ordinal);
        foreach (var project in byProject)
        {
          writer.WriteStartElement("Project");
          writer.WriteAttributeString("Name", project.Key);
          foreach (var issue in project.OrderBy(issue => issue.FileWrapper.RelativePath, StringComparer.Ordinal).ThenBy(issue => issue.Range.StartOffset))
          {
            writer.WriteStartElement("Issue");
            writer.WriteAttributeString("TypeId", issue.InspectionId);
            writer.WriteAttributeString("Severity", issue.Severity.ToString());
            writer.WriteAttributeString("File", issue.FileWrapper.RelativePath);
            writer.WriteAttributeString("Offset", issue.Range.StartOffset + "-" + issue.Range.EndOffset);
            writer.WriteAttributeString("Line", issue.Line.ToString());
            writer.WriteAttributeString("Message", issue.Message);
            writer.WriteEndElement();
          }
          writer.WriteEndElement();
        }
        writer.WriteEndElement();

        writer.WriteEndElement();
      }
    }
  }
}
