/*
 * Gathers shared product constants, an exception for test-support failures, and a process-wide
 * holder for two facades. RsFacadeHolder.Instance is the single place where the facade
 * implementations are published and read, and both start out null. Assemblies are tagged through a
 * single-use installer attribute base and stamped with a public key string.
 */
namespace JetBrains.Platform
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using JetBrains.Annotations;

    internal class ProductInformation
    {
        public const string Product = "JetBrains Platform";
        public const string Copyright = "Copyright © 2007 JetBrains s.r.o. All rights reserved.";
        public const string Company = "JetBrains s.r.o.";
        public const string Configuration = "Visual Studio 2005";
        public const string Version = "3.0.0";
        public const string FileVersion = "3.0.0";
    }
}

namespace JetBrains.SyneLio.RsFacade
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using JetBrains.Annotations;
    using JetBrains.SyneLio.JetIntegration;
    using JetBrains.SyneLio.TestsSupport;

    public class RsException : TestsSupportException
    {
        public RsException(String message)
          : base(message)
        {
        }

        /// <summary>
        /// Formats the message before passing it on, so ("Test {0} failed", "A") yields "Test A
        /// failed"; a placeholder index with no matching argument throws FormatException instead.
        /// </summary>
        public RsException(String messageFormat, params object[] args)
          : this(string.Format(messageFormat, args))
        {
        }
    }

    public class RsFacadeHolder
    {
        /// <summary>
        /// The constructor is private, so this is the only instance and every reader sees the same
        /// facades. Callers must null-check both properties before use.
        /// </summary>
        public static readonly RsFacadeHolder Instance = new RsFacadeHolder();

        private RsFacadeHolder()
        {
        }

        [CanBeNull]
        public IRsFacade ReSharperFacade { get; set; }

        [CanBeNull]
        public ISyneLioFacade SyneLioFacade { get; set; }
    }

    /// <summary>
    /// The attribute may be applied only to assemblies, and a given attribute type only once per
    /// assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public abstract class RsPluginInstallerAttributeBase : JetPluginInstallerAttribute
    {
    }
}

[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes",
  Justification = "This is an assembly stamp.")]
internal class AssemblyInfo
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate",
      Justification = "This is an assembly stamp.")]
    public const string PublicKey =
      "002400000480000094000000060200000024000052534131000400000100010087f63ba6a789c30e210e7ec987234a" +
      "d9fe33baf7367993bab1b312d6f72ca296b91ed5c658964ffb9e7570eb184a527c68c6bdba41cfe67d8cfd3f888234" +
      "206bf39205a3652d3af3445bb6f715fdac532e289fea41229bac37762b67eb16f58fee717d2465fca9ee17f08ed167" +
      "72a1fc52c1c17022e1f0d9bdd004524a663aca";
}
