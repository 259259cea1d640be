using System.IO;
using System.Security.Cryptography;

namespace JetBrains.SyneLio.Utils.IO
{
  public static class ChecksumUtil
  {
    /// <summary>
    /// The MD5 hash of the file's content, the hash a version-control server keeps of an uploaded file.
    /// </summary>
    public static byte[] Checksum(this string filePath)
    {
      using (var md5 = MD5.Create())
      using (var stream = File.OpenRead(filePath))
        return md5.ComputeHash(stream);
    }
  }
}
