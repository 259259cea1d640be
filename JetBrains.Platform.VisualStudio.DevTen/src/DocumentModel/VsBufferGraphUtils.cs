/*
 * Builds an indented plain-text dump of a Visual Studio text buffer graph for diagnostics,
 * starting at the graph's top buffer. DumpBuffer sends projection buffers to DumpProjectionBuffer,
 * which lists their source spans and then recurses into each distinct source buffer one level
 * deeper. Plain buffers print their whole current snapshot between dashed separators. Each buffer
 * is labelled by its content type plus a numeric ID, assigned on first sight and stored in the
 * buffer's property bag, so the same buffer keeps its label across dumps.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

namespace JetBrains.VsIntegration.DevTen.DocumentModel {
  public class VsBufferGraphUtils {
    /// <summary>
    /// Next ID to hand out, starting at 0 and shared by every buffer that ever gets labelled.
    /// </summary>
    static int ourBufferID;

    public static string DumpBufferGraph(IBufferGraph graph) {
      // Starts at level 4, so the top buffer's label is indented 12 spaces.
      return DumpBuffer(graph.TopBuffer, 4);
    }

    public static string DumpBuffer(ITextBuffer buffer, int level) {
      var projectionBuffer = buffer as IProjectionBufferBase;
      if (projectionBuffer != null)
        return DumpProjectionBuffer(projectionBuffer, level);

      var elisionBuffer = buffer as IElisionBuffer;
      if (elisionBuffer != null)
        return DumpProjectionBuffer(elisionBuffer, level);


      // Only the label line is indented; the snapshot text itself is printed as is.
      var result = Ident(level) + PresentBuffer(buffer);
      result +=
        Environment.NewLine +
          "---------------" + Environment.NewLine +
          buffer.CurrentSnapshot.GetText() + Environment.NewLine +
          "---------------" +  Environment.NewLine;
      return result;
    }

    public static string PresentBuffer(ITextBuffer buffer) {
      // The content type's string form followed directly by "#" and the ID.
      return buffer.ContentType + GetBufferID(buffer);
    }

    public static string GetBufferID(ITextBuffer buffer) {
      int id;
      // The first request stores the counter value under "ID" and later requests read it back, so
      // the first buffer ever labelled shows "#0" on every dump.
      if (!buffer.Properties.TryGetProperty("ID", out id)) {
        id = ourBufferID++;
  
        buffer.Properties.AddProperty("ID", id);
      }

      return "#" + id;
    }

    private static string DumpProjectionBuffer(IProjectionBufferBase projectionBuffer, int level) {
      // Reads the non-public instance field "sourceSpans" of the concrete buffer type by
      // reflection; if the field is missing or is not a list of tracking spans, the fallback block
      // below is used instead.
      FieldInfo field = projectionBuffer.GetType().GetField("sourceSpans", BindingFlags.NonPublic | BindingFlags.Instance);
      if (field != null) {
        var sourceSpans = field.GetValue(projectionBuffer) as System.Collections.Generic.IList<ITrackingSpan>;
        if (sourceSpans != null) {
          var result = Ident(level) + "[Projection] => " + PresentBuffer(projectionBuffer) + ":" + Environment.NewLine;
          foreach (ITrackingSpan span in sourceSpans) {
            ITextSnapshot snapshot = span.TextBuffer.CurrentSnapshot;
            result += "Span: " + span + " from " + PresentBuffer(span.TextBuffer);
            result +=
              Environment.NewLine +
                "---------------" + Environment.NewLine +
                span.GetText(snapshot) + Environment.NewLine +
                "---------------" + Environment.NewLine;
          }

          // Distinct stops a buffer that contributes several spans from being dumped more than
          // once at this level.
          foreach (var buffer in sourceSpans.Select(span => span.TextBuffer).Distinct()) {
            result += "Buffer " + DumpBuffer(buffer, level + 1) + Environment.NewLine;
          }
          
          return result;
        }
      }

      {
        // Fallback marked "[Projection?]": only the public SourceBuffers are recursed into, with
        // no per-span text.
        var result = Ident(level) + "[Projection?] => " + PresentBuffer(projectionBuffer) + ":" + Environment.NewLine;
        foreach (var buffer in projectionBuffer.SourceBuffers) {
          result += "Buffer " + DumpBuffer(buffer, level + 1) + Environment.NewLine;
        }

        return result;
      }
    }

    private static string Ident(int level) {
      // Three spaces per level, for example level 5 gives 15 spaces.
      return new string(' ', level * 3);
    }
  }
}
