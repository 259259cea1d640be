using System;
using System.Xml;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.DataStructures
{
  public static class StreamPipeXml
  {
    /// <summary>
    /// This function runs feeding code and consuming code in a cooperative fashion.
    /// Feeding code runs until it stops demanding more data.
    /// Then consuming code runs until it stops demanding less data.
    /// Then feeding code resumes, etc. until both feeding and consuming code exit.
    /// The code for performing both the feeding  and the consuming is specified
    /// via separate delegates. The output of the feeding delegate is then fed to the
    /// input of the consuming delegate. Multithreading is avoided by using fibers:
    /// the feeding delegate is run in the context of a fiber, 
    /// and the output of the feeding delegate is being yielded to the
    /// fiber in which the consuming delegate runs, so that the latter delegate
    /// immediately begins consuming that output.
    /// Both the input and the output are streams, so cooperation may occur even if
    /// a delegate performs read or write operation in another method somewhere
    /// upper in the call-stack.<br/>
    /// Upon invocation, the specified delegates perform only half of their work: 
    /// either input or output should be already written by the moment of invocation
    /// (otherwise, it means that there is an intentional deadlock in the code).
    /// </summary>
    public static void Run([NotNull] Action<XmlWriter> FInput,
                           [NotNull] Action<XmlReader> FOutput)



    {
      if (FInput == null)
        throw new ArgumentNullException("FInput");
      if (FOutput == null)
        throw new ArgumentNullException("FOutput");



      // The writer is disposed inside the writer fiber, so its buffered output is flushed into the
      // pipe before that fiber completes and the reader sees end of data.
      StreamPipe.Run(stream =>
                                   {
                                     using (XmlWriter writer = XmlWriterEx.CreateWriter(stream))
                                       FInput.Invoke_(writer);
                                   },
                     stream =>
                       {
                         // The reader runs on the other fiber; reads that find too little buffered
                         // data yield back to the writer fiber rather than blocking.
                         using (XmlReader reader = XmlReader.Create(stream))
                           FOutput.Invoke_(reader);
                       });
    }



    /// <summary>
    /// This function runs input code and output code in a cooperative fashion,
    /// and passes the output from the input code to the transform delegate as the input.
    /// The output of the transform delegate is passed to the output code as the input.
    /// Multithreading is avoided by using fibers.
    /// The input and transform codes are executed in the context of one fiber,
    /// and the output code is executed in a context of another fiber.
    /// A detailed description of cooperation algorithm is available
    /// in the description of <see cref="Run(System.Action{System.Xml.XmlWriter},System.Action{System.Xml.XmlReader})"/>.
    /// </summary>
    public static void Run([NotNull] Action<XmlWriter> FInput,
                           Action<XmlReader, XmlWriter> FTransform,
                           [NotNull] Action<XmlReader> FOutput)



    {
      // The inner pipe is started from inside the outer reader delegate, so the transform reads
      // the outer pipe and writes the inner one while the output delegate drains it, giving
      // three-stage streaming.
      Run(FInput,
          reader =>
            {
                  Run(writer => FTransform(reader, writer), FOutput);
            });
    }
  }
}
