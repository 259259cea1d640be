/*
 * Implements MSBuild tasks that run NUnit test assemblies through the SyneLio test runner. Execute
 * resets the return code, settles the NUnit version, and inside an initialized service container
 * asks NUnitMSBuildArgumentsFactory for arguments. That factory calls back into
 * GenerateTestRunArguments and BindCoverage on this same task, so those methods read the
 * properties MSBuild has already set. The runner's exit code becomes ReturnCode and decides
 * success when HaltIfTestFailed is on. The derived NUnit task accepts further attributes it does
 * not apply, reports them, and copies ReturnCode into its ExitCode output.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.BuildServer.MSBuildLoggers.Logging;
using JetBrains.Container;
using JetBrains.SyneLio.CoverageSupport;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.TestRunnerCommon;
using JetBrains.SyneLio.Utils.Runtime;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    /// <summary>
    /// MSBuild task that runs NUnit assemblies through the SyneLio test runner instead of calling
    /// NUnit directly.
    /// </summary>
    [Serializable]
    [GenerateTaskUsage]
    public class NUnitSyneLio : SyneLioTaskBase
    {
        private ITaskItem[] myAssemblies;
        private string myExcludeCategory;
        private string myIncludeCategory;
        private ITaskItem[] myAddins;
        private bool myHaltIfTestFailed = true;
        /// <summary>
        /// Platform and runtime default to the environment the task runs in; the Platform and
        /// RuntimeVersion setters replace them with parsed values.
        /// </summary>
        private PlatformType myPlatform = CurrentEnvironment.Platform();
        /// <summary>
        /// Initial value only; Execute recomputes it unless NUnitVersion was set to a non-empty
        /// value.
        /// </summary>
        private string myNUnitVersion = DefaultNUnitVersion();
        private PlatformVersion myRuntimeVersion = CurrentEnvironment.Version();
        private bool myRunProcessPerAssembly = false;
        /// <summary>
        /// Set by the NUnitVersion setter even for a null or empty value, which is why Execute
        /// checks both this flag and the string.
        /// </summary>
        private bool myNUnitVersionSet;
        private int myReturnCode;
        private ITaskItem myCoverage;

        /// <summary>
        /// Chooses the VSTS-flavoured version string when NUnitVSTSUtil reports VSTS present,
        /// otherwise the plain NUnit-2.2.10 one.
        /// </summary>
        private static string DefaultNUnitVersion()
        {
            return NUnitVSTSUtil.PresentVSTS
                ? "NUnit-2.2.9-VSTS"
                : "NUnit-2.2.10";
        }

        [UsedImplicitly]
        public bool RunProcessPerAssembly
        {
            get { return myRunProcessPerAssembly; }
            set { myRunProcessPerAssembly = value; }
        }

        /// <summary>
        /// Exposed as a string for MSBuild; ParseUtil converts in both directions, and Platform
        /// works the same way.
        /// </summary>
        [UsedImplicitly]
        public string RuntimeVersion
        {
            get { return ParseUtil.ToString(myRuntimeVersion); }
            set { myRuntimeVersion = ParseUtil.ParseEnvironment(value); }
        }

        [UsedImplicitly]
        public int ReturnCode
        {
            get { return myReturnCode; }
        }

        [UsedImplicitly]
        public ITaskItem Coverage
        {
            get { return myCoverage; }
            set { myCoverage = value; }
        }

        [UsedImplicitly]
        public string Platform
        {
            get { return ParseUtil.ToString(myPlatform); }
            set { myPlatform = ParseUtil.ParsePlatform(value); }
        }

        [UsedImplicitly]
        public string IncludeCategory
        {
            get { return myIncludeCategory; }
            set { myIncludeCategory = value; }
        }

        [UsedImplicitly]
        public string ExcludeCategory
        {
            get { return myExcludeCategory; }
            set { myExcludeCategory = value; }
        }

        [UsedImplicitly]
        public ITaskItem[] Addins
        {
            get { return myAddins; }
            set { myAddins = value; }
        }

        [UsedImplicitly]
        public string NUnitVersion
        {
            get { return myNUnitVersion; }
            // Marks the version as set so Execute keeps it; a null or empty value still falls back
            // to the default.
            set
            {
                myNUnitVersion = value;
                myNUnitVersionSet = true;
            }
        }

        [Required]
        [UsedImplicitly]
        public ITaskItem[] Assemblies
        {
            get { return myAssemblies; }
            set { myAssemblies = value; }
        }

        [UsedImplicitly]
        public bool HaltIfTestFailed
        {
            get { return myHaltIfTestFailed; }
            set { myHaltIfTestFailed = value; }
        }

        public override bool Execute()
        {
            // Sentinel that stays in place if the runner throws before returning a code.
            myReturnCode = -100;
            // Example: the NUnit subclass sets NUnitVersion in its constructor, so the flag is
            // true and its version is kept, while a base task with no NUnitVersion attribute gets
            // the default.
            if (!myNUnitVersionSet || string.IsNullOrEmpty(myNUnitVersion))
                myNUnitVersion = DefaultNUnitVersion();

            return InitializedContainer(delegate(IServiceProvider services)
            {
                // get all the services we need.
                NUnitMSBuildArgumentsFactory factory = services.GetService<NUnitMSBuildArgumentsFactory>();
                // The factory calls GenerateTestRunArguments and BindCoverage on this task, so
                // every task property must be set by this point.
                TestRunArguments arguments = factory.GenerateArguments(this);

                // Built for logging and for the error message; RunTests receives the arguments
                // object itself.
                var fullCommandLine = TestRunnerHelper.Executable + " " + TestRunnerHelper.CommandLine(arguments);
                Log.LogCommandLine(fullCommandLine);
                try
                {
                    myReturnCode = services.GetService<TestRunnerHelper>().RunTests(arguments);
                }
                catch (Exception e)
                {
                    Log.LogErrorFromException(e, true);
                    // A throwing runner fails the task whatever HaltIfTestFailed says, and
                    // ReturnCode stays at -100.
                    return false;
                }
                if (myReturnCode != 0)
                {
                    Log.LogError("{0} exited with code {1}.", fullCommandLine, myReturnCode);
                }
                // Example: exit code 3 with HaltIfTestFailed false logs the error yet returns
                // true; with the default true it returns false.
                return HaltIfTestFailed ? myReturnCode == 0 : true;
            });
        }

        /// <summary>
        /// Null yields null, so no category filter is set. Empty pieces are dropped but spaces are
        /// kept: "Fast; Slow" followed by a line break and "UI" gives "Fast", " Slow" and "UI".
        /// </summary>
        private static string[] SplitCategories(string category)
        {
            return category == null
                ? null
                : category.Split(",;\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Maps addin items to their ItemSpec values; a null list gives an empty array, not null as
        /// SplitCategories would.
        /// </summary>
        private static string[] SplitAddins(ITaskItem[] addins)
        {
            if (addins == null) return new string[0];

            List<string> names = new List<string>();

            foreach (ITaskItem addin in addins)
            {
                names.Add(addin.ItemSpec);
            }

            return names.ToArray();
        }

        /// <summary>
        /// Assembles a run with a single NUnit test set. Errors halt the run, the halt-at-end flag
        /// follows the negation of ContinueOnErrorInternal, and results go only to a SyneLio
        /// formatter.
        /// </summary>
        public TestRunArguments GenerateTestRunArguments(NUnitPluginTypeFactory factory)
        {
            TestRunArguments testRunArguments = new TestRunArguments();
            testRunArguments.HaltOnError = true;
            testRunArguments.HaltOnFailureAtEnd = !ContinueOnErrorInternal;
            testRunArguments.HaltOnFirstFailure = false;
            testRunArguments.PlatformType = myPlatform;
            testRunArguments.PlatformVersion = myRuntimeVersion;
            NUnitArguments nunitArguments = new NUnitArguments();
            nunitArguments.Addins = SplitAddins(myAddins);
            nunitArguments.RunProcessPerAssembly = RunProcessPerAssembly;

            NUnitFormatter formatter = new NUnitFormatter();
            formatter.Type = FormatterType.Synelio;
            // Results go to the SyneLio formatter rather than to a file.
            formatter.UseFile = false;
            nunitArguments.Formatters = new NUnitFormatter[] {formatter};

            NUnitTestArguments testArguments = new NUnitTestArguments();
            testArguments.ExcludeCategories = SplitCategories(myExcludeCategory);
            testArguments.IncludeCategories = SplitCategories(myIncludeCategory);
            testArguments.HaltOnFailure = false;

            // Assemblies must be non-null here, because the loop in GetAllTestAssemblies iterates
            // it directly.
            testArguments.TestAssemblies = GetAllTestAssemblies();

            nunitArguments.Tests = new NUnitTestArguments[] {testArguments};

            // The plugin type picked for myNUnitVersion serializes the NUnit options into the
            // plugin argument that is added to the run.
            testRunArguments.AddPlugin(factory.GetPluginType(myNUnitVersion).Save(nunitArguments));
            return testRunArguments;
        }

        /// <summary>
        /// Returns the result of the first accepting parser whose Parse succeeds. A parser that
        /// throws logs a warning, and the next accepting parser is tried. Returns null when
        /// Coverage is unset, when no parser accepts it, or when all accepting parsers fail.
        /// </summary>
        public IPluginArgument BindCoverage(IMSBuildCoverageArgumentsParser[] parsers)
        {
            if (Coverage == null)
                return null;

            string value = Coverage.ItemSpec;
            foreach (IMSBuildCoverageArgumentsParser parser in parsers)
            {
                if (!parser.Available(value))
                    continue;

                try
                {
                    return parser.Parse(value, Coverage.CloneCustomMetadata());
                }
                catch (Exception e)
                {
                    Log.LogWarning("Failed to parse Coverage attrubute value. " + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Rooted specs are kept as given, and relative ones are combined with the project
        /// directory and made absolute. Example: a project in C:\src\app and the spec bin\Tests.dll
        /// give C:\src\app\bin\Tests.dll. If the directory is null, GetFullPath resolves against
        /// the current directory.
        /// </summary>
        private string[] GetAllTestAssemblies()
        {
            var paths = new System.Collections.ArrayList();

            var testEnvironmentPath = GetWorkingDirectory();

            foreach (var item in myAssemblies)
            {
                var itemPath = item.ItemSpec;
                if (!string.IsNullOrEmpty(itemPath))
                {
                    if (!System.IO.Path.IsPathRooted(itemPath))
                        itemPath = System.IO.Path.GetFullPath(testEnvironmentPath != null ? System.IO.Path.Combine(testEnvironmentPath, itemPath) : itemPath);
                    paths.Add(itemPath);
                }
            }

            return (string[])paths.ToArray(typeof(string));
        }

        /// <summary>
        /// Uses the directory of the project file that contains this task, and the process's
        /// current directory when the build engine reports no project file.
        /// </summary>
        private string GetWorkingDirectory()
        {
            string projectFileOfTaskNode = BuildEngine.ProjectFileOfTaskNode;
            return projectFileOfTaskNode != null
                       ? System.IO.Path.GetDirectoryName(projectFileOfTaskNode)
                       : System.IO.Directory.GetCurrentDirectory();
        }
    }

    /// <summary>
    /// Task that takes extra attributes marked SkipedWarning, which are not passed to the run,
    /// defaults to NUnit-2.4.7, and publishes the runner's code as ExitCode.
    /// </summary>
    [Serializable]
    [GenerateTaskUsage]
    public class NUnit : NUnitSyneLio
    {
        /// <summary>
        /// Marks a property as not applied to the run. DefaultValue is the value that logs nothing,
        /// and NoWarning turns the notice from a warning into a message.
        /// </summary>
        [MeansImplicitUse]
        [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
        class SkipedWarningAttribute : Attribute
        {
            public readonly object DefaultValue;
            public bool NoWarning;

            public SkipedWarningAttribute()
            {
                DefaultValue = null;
            }

            public SkipedWarningAttribute(object defaultValue)
            {
                DefaultValue = defaultValue;
            }
        }

        private bool myDisableShadowCopy;
        private string myErrorOutputFile;
        private string myFixture;
        private string myOutputXmlFile;
        private string myProjectConfiguration;
        /// <summary>
        /// Nullable so that an unset value reads as true through the property, which matches its
        /// SkipedWarning(true) default.
        /// </summary>
        private bool? myTestInNewThread;
        private string myWorkingDirectory;
        private string myXsltTransformFile;
        private string myToolPath;
        private int myExitCode;

        public NUnit()
        {
            // Goes through the property, so myNUnitVersionSet becomes true and Execute keeps this
            // version.
            NUnitVersion = "NUnit-2.4.7";
        }

        [SkipedWarning]
        public string Fixture
        {
            get { return myFixture; }
            set { myFixture = value; }
        }

        [SkipedWarning]
        public string XsltTransformFile
        {
            get { return myXsltTransformFile; }
            set { myXsltTransformFile = value; }
        }

        [SkipedWarning]
        public string OutputXmlFile
        {
            get { return myOutputXmlFile; }
            set { myOutputXmlFile = value; }
        }

        [SkipedWarning]
        public string ErrorOutputFile
        {
            get { return myErrorOutputFile; }
            set { myErrorOutputFile = value; }
        }

        [SkipedWarning]
        public string WorkingDirectory
        {
            get { return myWorkingDirectory; }
            set { myWorkingDirectory = value; }
        }

        /// <summary>
        /// A value set here is reported only as a message, not as a warning.
        /// </summary>
        [SkipedWarning(NoWarning=true)]
        public string ToolPath
        {
            get { return myToolPath; }
            set { myToolPath = value; }
        }

        /// <summary>
        /// The default false matches the field's default, so only an explicit true logs a notice.
        /// </summary>
        [SkipedWarning(false)]
        public bool DisableShadowCopy
        {
            get { return myDisableShadowCopy; }
            set { myDisableShadowCopy = value; }
        }

        [SkipedWarning]
        public string ProjectConfiguration
        {
            get { return myProjectConfiguration; }
            set { myProjectConfiguration = value; }
        }

        [SkipedWarning(true)]
        public bool TestInNewThread
        {
            get { return myTestInNewThread ?? true; }
            set { myTestInNewThread = value; }
        }

        [Output]
        [UsedImplicitly]
        public int ExitCode
        {
            get { return myExitCode; }
        }

        /// <summary>
        /// Notices are logged before the run. ExitCode holds -100 during the run and is then copied
        /// from ReturnCode, even when the base Execute returns false.
        /// </summary>
        public override bool Execute()
        {
            WarnNotImplementedProperties();

            myExitCode = -100;
            bool success = base.Execute();
            myExitCode = ReturnCode;
            return success;
        }

        private void WarnNotImplementedProperties()
        {
            // Uses reflection on the runtime type, so properties marked in any further subclass
            // are checked too.
            foreach (var property in GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (property.IsDefined(typeof (SkipedWarningAttribute), false))
                {
                    try
                    {
                        var value = property.GetGetMethod().Invoke(this, new object[0]);
                        var attribute = (SkipedWarningAttribute) property.GetCustomAttributes(typeof (SkipedWarningAttribute), false)[0];
                        var defaultValue = attribute.DefaultValue;

                        // A notice is logged whenever the value is not Equals to DefaultValue. An
                        // unset string property (null against null) or TestInNewThread left at
                        // true stays quiet, while Fixture set to any string or DisableShadowCopy
                        // set to true is reported.
                        if (value != null && defaultValue == null || !Equals(value, defaultValue))
                        {
                            var message = String.Format("Value from NUnit task attribute {0} has been ignored because SyneLio NUnit task is used", property.Name);
                            if (attribute.NoWarning)
                            {
                                Log.LogMessage(message);
                            }
                            else
                            {
                                Log.LogWarning(message);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while reading one property becomes a warning, and the loop
                        // goes on with the next property.
                        Log.LogWarningFromException(e, true);
                    }
                }
            }
        }
    }
}
