namespace JetBrains.Application
{
  // Component modes named by ShellComponentAttribute's four-argument overload, which ignores
  // them; no caller names a value.

  /// <summary>How a shell component is created.</summary>
  public enum Creation
  {
  }

  /// <summary>From where a shell component may be accessed.</summary>
  public enum Access
  {
  }
}
