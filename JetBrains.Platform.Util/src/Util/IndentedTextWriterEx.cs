/*
 * Indent raises the writer's indent level by one and returns an IDisposable that lowers it again,
 * so a using block indents its body.
 */
using System;
using System.CodeDom.Compiler;
using JetBrains.DataFlow;

namespace JetBrains.Util {
  public static class IndentedTextWriterEx {
    public static IDisposable Indent(this IndentedTextWriter indentedTextWriter) {
      return Disposable.CreateBracket(() => indentedTextWriter.Indent++, () => indentedTextWriter.Indent--);
    }
  }
}
