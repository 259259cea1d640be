/*
 * Converts a method body read from metadata into XML nodes for text comparison in tests.
 * SerializeMethodBody builds a body element holding the max stack size and, in this order, local
 * variables, exception handlers and instructions. Each private helper builds one of those child
 * lists. Nodes are created by the given document but not attached to it, so the caller places
 * them. Operand values pass through FormatValue, which fixes floating-point precision and replaces
 * text that XML cannot hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata
{
  public class MethodBodySerializer
  {
    private readonly XmlDocument myDocument;

    public MethodBodySerializer(XmlDocument document)
    {
      myDocument = document;
    }

    public XmlElement SerializeMethodBody(IMethodBody body)
    {
      var elBody = myDocument.CreateElement("body");
      elBody.SetAttribute("maxStack", body.MaxStack.ToString(CultureInfo.InvariantCulture));

      // Empty variable and handler lists produce no element at all, while the instructions element
      // is always present, even when it is empty.
      if (body.LocalVariables.Length > 0)
        elBody.AppendChild(SerializeLocalVariables(body.LocalVariables));
      if (body.ExceptionHandlers.Length > 0)
        elBody.AppendChild(SerializeExceptionHandlers(body.ExceptionHandlers));
      elBody.AppendChild(SerializeInstructions(body.Instructions));

      return elBody;
    }

    private XmlNode SerializeLocalVariables(IEnumerable<IMethodBodyLocalVariable> variables)
    {
      var elVariables = myDocument.CreateElement("localVariables");
      // Each variable becomes a "var" element under the localVariables element.
      foreach (var variable in variables)
      {
        XmlElement elVar = myDocument.CreateElement("var");
        elVar.SetAttribute("index", variable.Index.ToString(CultureInfo.InvariantCulture));
        elVar.SetAttribute("type", variable.Type.FullName);
        elVariables.AppendChild(elVar);
      }

      return elVariables;
    }

    private XmlNode SerializeInstructions(IEnumerable<Instruction> instructions)
    {
      var elInstructions = myDocument.CreateElement("instructions");
      foreach (var instruction in instructions)
      {
        XmlElement elInstruction = myDocument.CreateElement("handler");
        elInstruction.SetAttribute("offset", instruction.Offset.ToString(CultureInfo.InvariantCulture));
        elInstruction.SetAttribute("opcode", instruction.Code.ToString());
        if (instruction.Operand != null)
          elInstruction.SetAttribute("operand", FormatValue(instruction.Operand));

        elInstructions.AppendChild(elInstruction);
      }
      return elInstructions;
    }

    private static bool IsValidTextString(string str)
    {
      try
      {
        StringBuilder stringBuilder = new StringBuilder();
        // Auto conformance lets the writer accept bare text with no root element, so only the
        // characters of the string are checked.
        XmlWriterSettings settings = new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Auto };
        using (XmlWriter writer = XmlWriter.Create(stringBuilder, settings))
        {
          if (writer == null)
            throw new InvalidOperationException();

          writer.WriteString(str);
        }
        return true;
      }
      catch
      {
        // A string the writer rejects, such as one containing characters not allowed in XML, ends
        // up here.
        return false;
      }
    }

    private static string FormatValue(object value)
    {
      if (value is double || value is float)
        return String.Format("{0:0.#####}", value);
      string result = value.ToString();

      // NUL cannot appear in XML text, so each NUL becomes the two characters backslash and zero
      // before the validity check.
      result = result.Replace("\0", @"\0");

      if (!IsValidTextString(result))
        result = "<InvalidTextString,Hash=" + result.GetHashCode() + ">";

      return result;
    }

    private XmlNode SerializeExceptionHandlers(IEnumerable<IMethodBodyExceptionHandler> handlers)
    {
      var elHandlers = myDocument.CreateElement("exceptionHandlers");
      foreach (var handler in handlers)
      {
        XmlElement elHandler = myDocument.CreateElement("handler");
        elHandler.SetAttribute("type", handler.Type.ToString());
        // Only handlers with a catch type get a catchType attribute, while filterOffset is written
        // for every handler.
        if (handler.CatchType != null)
          elHandler.SetAttribute("catchType", handler.CatchType.FullName);
        elHandler.SetAttribute("tryOffset", handler.TryOffset.ToString(CultureInfo.InvariantCulture));
        elHandler.SetAttribute("tryLength", handler.TryLength.ToString(CultureInfo.InvariantCulture));
        elHandler.SetAttribute("handlerOffset", handler.HandlerOffset.ToString(CultureInfo.InvariantCulture));
        elHandler.SetAttribute("handlerLength", handler.HandlerLength.ToString(CultureInfo.InvariantCulture));
        elHandler.SetAttribute("filterOffset", handler.FilterOffset.ToString(CultureInfo.InvariantCulture));

        elHandlers.AppendChild(elHandler);
      }

      return elHandlers;
    }
  }
}
