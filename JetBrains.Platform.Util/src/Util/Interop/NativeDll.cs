namespace JetBrains.Util.Interop
{
  /// <summary>
  /// A native library loaded by <see cref="NativeDllsLoader"/>: its handle, the name it was asked by,
  /// and the path it was loaded from.
  /// </summary>
  public unsafe class NativeDll
  {
    public readonly void* ModuleHandle;
    public readonly string ModuleName;
    public readonly string ModulePath;

    public NativeDll(void* moduleHandle, string moduleName, string modulePath)
    {
      ModuleHandle = moduleHandle;
      ModuleName = moduleName;
      ModulePath = modulePath;
    }

    public override string ToString()
    {
      return ModulePath;
    }
  }
}
