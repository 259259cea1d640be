// Stand-in for the build server that receives the add-in's personal builds; it builds nothing.
// BuildServer.exe <port> passed|failed [<folder for the patches, default: the current folder>]
// listens on http://localhost:<port>/ and takes each request as a personal build (the add-in POSTs
// it to /personalBuild): its body is the change list, one line a change ("<change type> <uri>"),
// an empty line, then the patch (the entries the add-in's PatchBuilder writes). It logs the changes
// and the patch's entries to standard output, keeps the patch as personal-build-<n>.patch in the
// folder, and answers with the result given on its command line, "passed" or "failed", as the body.
// It runs until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BuildServerStandIn
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 2 || (args[1] != "passed" && args[1] != "failed"))
      {
        Console.Error.WriteLine("usage: BuildServer.exe <port> passed|failed [<folder for the patches>]");
        return 2;
      }
      string result = args[1];
      string folder = args.Length > 2 ? args[2] : Directory.GetCurrentDirectory();
      Directory.CreateDirectory(folder);
      var listener = new HttpListener();
      listener.Prefixes.Add("http://localhost:" + int.Parse(args[0]) + "/");
      listener.Start();
      Console.WriteLine("[BuildServer] listening on http://localhost:{0}/, personal builds {1}", args[0], result);
      for (int build = 1; ; build++)
      {
        HttpListenerContext context = listener.GetContext();
        var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        byte[] bytes = body.ToArray();
        int patchStart = IndexOfEmptyLine(bytes);
        string[] changes = Encoding.UTF8.GetString(bytes, 0, patchStart).Split(new[] {'\n'}, StringSplitOptions.RemoveEmptyEntries);
        string patchFile = Path.Combine(folder, "personal-build-" + build + ".patch");
        File.WriteAllBytes(patchFile, Sub(bytes, patchStart + 1));
        Console.WriteLine("[BuildServer] personal build #{0}: {1} change(s), patch of {2} bytes kept as {3}", build, changes.Length, bytes.Length - patchStart - 1, patchFile);
        foreach (string change in changes)
          Console.WriteLine("[BuildServer]   change {0}", change);
        foreach (string entry in ReadPatch(patchFile))
          Console.WriteLine("[BuildServer]   patch {0}", entry);
        Console.WriteLine("[BuildServer] personal build #{0} {1}", build, result);
        byte[] answer = Encoding.UTF8.GetBytes(result);
        context.Response.ContentType = "text/plain";
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
      }
    }

    // the index of the second '\n' of the "\n\n" that ends the change list
    private static int IndexOfEmptyLine(byte[] bytes)
    {
      if (bytes.Length > 0 && bytes[0] == '\n') return 0;
      for (int i = 1; i < bytes.Length; i++)
        if (bytes[i] == '\n' && bytes[i - 1] == '\n') return i;
      throw new InvalidDataException("The personal build has no empty line after its change list.");
    }

    private static byte[] Sub(byte[] bytes, int start)
    {
      var result = new byte[bytes.Length - start];
      Array.Copy(bytes, start, result, 0, result.Length);
      return result;
    }

    // "<kind> <uri>[ -> <uri>][ (<n> bytes)]" for each entry up to "end"
    private static IEnumerable<string> ReadPatch(string patchFile)
    {
      using (var reader = new BinaryReader(File.OpenRead(patchFile), Encoding.UTF8))
      {
        for (string kind = reader.ReadString(); kind != "end"; kind = reader.ReadString())
        {
          string entry = kind + " " + reader.ReadString();
          if (kind == "rename-file" || kind == "rename-dir")
            entry += " -> " + reader.ReadString();
          if (kind == "add-file" || kind == "edit-file")
          {
            long length = reader.ReadInt64();
            reader.ReadBytes((int) length);
            entry += " (" + length + " bytes)";
          }
          yield return entry;
        }
      }
    }
  }
}
