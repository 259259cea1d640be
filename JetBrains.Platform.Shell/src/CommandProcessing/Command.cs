using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Runtime.InteropServices;
using JetBrains.Util;



namespace JetBrains.Application.CommandProcessing
{
  /// <summary>
  /// Instances of this class represents reproducable commands issued to different components 
  /// of the site.
  /// Component may register a command handler depending on one or more <see cref="Command"/>s 
  /// are taken as parameters.
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  public struct Command
  {
    /// <summary>
    /// The name is not checked, so it may be null, and ToString then returns null.
    /// </summary>
    private readonly string myName;

    /// <summary>
    /// Initializes a new instance of the <see cref="Command"/> class with the specified name.
    /// </summary>
    /// <param name="name"> The name. </param>
    public Command(string name)
    {
      myName = name;
    }

    /// <summary>
    /// Gets the name of the command.
    /// </summary>
    public string Name => myName;

    /// <summary>
    /// Returns the command's name.
    /// </summary>
    public override string ToString()
    {
      return myName;
    }

    /// <summary>
    /// The empty command.
    /// </summary>
    public static readonly Command Empty = new Command("EmptyCommand");
  }
}
