using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Metadata.Utils;
using Xunit;

namespace Metadata.Tests
{
  /// <summary>Symbol records of a PDB module stream, read by the reader's scope parser.</summary>
  public class PdbRecordTests
  {
    [Fact]
    public void AUsedNamespaceRecordGivesTheWholeName()
    {
      // One S_UNAMESPACE record: length, id 0x1124, then the zero-terminated name.
      byte[] name = Encoding.UTF8.GetBytes("System.Text\0");
      byte[] record = BitConverter.GetBytes((ushort) (2 + name.Length)).Concat(BitConverter.GetBytes((ushort) 0x1124)).Concat(name).ToArray();

      Type scopeType = typeof(StreamBinaryReader).Assembly.GetType("JetBrains.Metadata.Utils.Pdb.PdbDefinition.PdbScopeBase", true);
      object scope = Activator.CreateInstance(scopeType, BindingFlags.Instance | BindingFlags.NonPublic, null,
        new object[] {0u, 0u, 0u, (uint) record.Length, new StreamBinaryReader(new MemoryStream(record))}, null);

      Assert.Equal(new[] {"System.Text"}, (string[]) scopeType.GetField("UsedNamespaces").GetValue(scope));
    }
  }
}
