/*
 * Lock modes for a text buffer: read only, or read and write.
 */
namespace JetBrains.VsIntegration.Interop.Declarations.TextManager
{
  public enum BufferLockFlags : uint
  {
    BLF_READ = 0,
    BLF_READ_AND_WRITE = 1,
  }
}
