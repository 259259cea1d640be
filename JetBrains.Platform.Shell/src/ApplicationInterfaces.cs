/*
 * Declares the shared contracts of the application shell: enums and interfaces with no method
 * bodies, grouped by namespace. Several contracts connect. IComponentSettingsProvider reads legacy
 * XML into IXmlReadable components, and IGlobalSettingsUpgrader moves those values into an
 * IContextBoundSettingsStore. IDataRule produces values that IDataContext.GetData hands out.
 * IExceptionReportStrategy receives both an IExceptionReportService and an ITaskExecutor. Many
 * members take a JetBrains.DataFlow.Lifetime that bounds what they create or register, and some of
 * those return nothing else the caller could use to undo the call.
 */
namespace JetBrains.Application
{
    // JetBrains.Application.Lifecycle
    public enum Lifecycle
    {
        /// <summary>
        /// With no explicit values, members are numbered from 0 in declaration order, so Container
        /// is 0 and is also what default(Lifecycle) and any unset field of this type hold;
        /// inserting or reordering members changes the numbers stored or compared elsewhere.
        /// </summary>
        Container, 
        DemandReclaimable, 
        OneCall, 
        Demand, 
        Deferred, 
    }

    // JetBrains.Application.Sharing
    public enum Sharing
    {
        /// <summary>
        /// Common is 0, so it is the value of default(Sharing); Product is 1.
        /// </summary>
        Common, 
        Product, 
    }
}

namespace JetBrains.Application.ActivityTrackingNew
{
    // JetBrains.Application.ActivityTrackingNew.IActivityTracking
    public interface IActivityTracking
    {
        /// <summary>
        /// Takes only an action id, while TrackActivity below also takes a group, so an action
        /// carries no group through this interface.
        /// </summary>
        void TrackAction(string actionId);

        void TrackActivity(string activityGroup, string activityId);
    }

    // JetBrains.Application.ActivityTrackingNew.IActivityTrackingStatisticsProvider
    public interface IActivityTrackingStatisticsProvider
    {
        /// <summary>
        /// Returns nothing, so whatever the provider contributes has to be written into the
        /// ActivityLog passed in.
        /// </summary>
        void GetActivityStatistics(JetBrains.ActivityTracking.ActivityLog log);
    }
}

namespace JetBrains.Application.Changes
{
    // JetBrains.Application.Changes.IDependencyGraph
    internal interface IDependencyGraph
    {
        /// <summary>
        /// Both lookups take the same node and return a collection, one for each direction of the
        /// dependency edges, so a caller can walk the graph either way from any IChangeProvider.
        /// </summary>
        System.Collections.Generic.ICollection<IChangeProvider> GetDependentNodes(IChangeProvider provider);
        System.Collections.Generic.ICollection<IChangeProvider> GetDependsUponNodes(IChangeProvider provider);
    }
}

namespace JetBrains.Application.CommandProcessing
{
    // JetBrains.Application.CommandProcessing.ICommandProcessor
    public interface ICommandProcessor
    {
        /// <summary>
        /// Exposed as a data-flow property, so its value can be read and also observed for changes,
        /// unlike the plain bool flags below, which can only be polled.
        /// </summary>
        JetBrains.DataFlow.IProperty<bool /* bool */> IsExecutingCommand { get; }
        bool IsRedoInProgress { get; }
        bool IsUndoInProgress { get; }
        JetBrains.Application.CommandProcessing.Command CurrentCommand { get; }
        /// <summary>
        /// Returns void, so the lifetime argument is the only thing the caller holds that is tied
        /// to this batch; both arguments are annotated NotNull.
        /// </summary>
        void BeginBatchTextChange([JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime, [JetBrains.Annotations.NotNull()] string commandName);
        /// <summary>
        /// The action argument is annotated NotNull and tied to the command in progress; nothing is
        /// returned to cancel it.
        /// </summary>
        void ExecuteBeforeCurrentCommandFinished([JetBrains.Annotations.NotNull()] System.Action F);
        /// <summary>
        /// The NotNull annotation covers the property object itself, not whether the string it
        /// holds may be null.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.DataFlow.IProperty<string> CurrentBatchChangeName { get; }
        /// <summary>
        /// Like BeginBatchTextChange, it returns nothing, so the command is tied only to the
        /// lifetime passed in.
        /// </summary>
        void BeginCommand([JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime, [JetBrains.Annotations.NotNull()] string commandName);
    }
}

namespace JetBrains.Application.Configuration
{
    // JetBrains.Application.Configuration.IComponentSettingsProvider
    public interface IComponentSettingsProvider
    {
        /// <summary>
        /// Reads settings into a component through the IXmlReadable contract; scope and sectionName
        /// choose where the XML comes from, and IGlobalSettingsUpgrader.Upgrade receives a provider
        /// of this type as its legacy source.
        /// </summary>
        void LoadSettings(JetBrains.Application.Configuration.IXmlReadable component, JetBrains.Application.Configuration.XmlExternalizationScope scope, string sectionName);
    }

    // JetBrains.Application.Configuration.ISaveSettings
    public interface ISaveSettings
    {
        /// <summary>
        /// Both calls take no arguments, so each implementer decides where its settings are read
        /// from and written to.
        /// </summary>
        void LoadSettings();
        void SaveSettings();
    }

    // JetBrains.Application.Configuration.IXmlConfigurable
    [System.Obsolete()]
    public interface IXmlConfigurable
    {
        /// <summary>
        /// Unlike IXmlReadable.ReadFromXml, the element here is annotated NotNull.
        /// </summary>
        void ConfigureFromXml([JetBrains.Annotations.NotNull()] System.Xml.XmlElement element);
    }

    // JetBrains.Application.Configuration.IXmlReadable
    public interface IXmlReadable
    {
        /// <summary>
        /// The element is annotated CanBeNull, so every implementer has to accept null as well as a
        /// real element.
        /// </summary>
        void ReadFromXml([JetBrains.Annotations.CanBeNull()] System.Xml.XmlElement element);
    }

    // JetBrains.Application.Configuration.IXmlRegistrable
    public interface IXmlRegistrable
    {
        /// <summary>
        /// extraData is the non-generic IDictionary, so keys and values come back as object and
        /// need casts.
        /// </summary>
        void RegisterFromXml(System.Xml.XmlElement element, System.Collections.IDictionary extraData);
    }

    // JetBrains.Application.Configuration.IXmlUpgradable
    public interface IXmlUpgradable
    {
        /// <summary>
        /// Annotated NotNull, so an implementer with no legacy tags returns an empty sequence
        /// rather than null.
        /// </summary>
        [JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<string> LegacyTagNames { get; }
        /// <summary>
        /// Receives the element together with a Version, so the upgrade can depend on which version
        /// wrote it; the bool result reports the outcome to the caller.
        /// </summary>
        bool UpgradeFromXml([JetBrains.Annotations.NotNull()] System.Xml.XmlElement element, [JetBrains.Annotations.NotNull()] System.Version version);
    }

    // JetBrains.Application.Configuration.IXmlWritable
    public interface IXmlWritable
    {
        /// <summary>
        /// Writes into an element the caller supplies and owns, rather than creating and returning
        /// one.
        /// </summary>
        void WriteToXml([JetBrains.Annotations.NotNull()] System.Xml.XmlElement element);
    }

    // JetBrains.Application.Configuration.XmlExternalizationScope
    public enum XmlExternalizationScope
    {
        /// <summary>
        /// Any is 0, so default(XmlExternalizationScope) and any unset field of this type read as
        /// Any.
        /// </summary>
        Any, 
        Local, 
        Shared, 
        UserSettings, 
        /// <summary>
        /// Numbering runs on implicitly after this member: Solution is 5 and User is 6. Team,
        /// Project and ProjectExternalization all equal 5, and UserExternalization equals 6.
        /// Comparisons, dictionary keys and stored values cannot tell these names apart, a switch
        /// may list only one label per value, and ToString on 5 returns one of the four names with
        /// no guaranteed choice.
        /// </summary>
        WorkspaceSettings, 
        /// <summary>The solution's own settings file, shared with the solution.</summary>
        Solution,
        /// <summary>A solution's or project's personal settings file (".user").</summary>
        User,
        /// <summary>The solution settings shared with the team (the solution's own file).</summary>
        Team = Solution,
        /// <summary>The project's own settings file, shared with the project.</summary>
        Project = Solution,
        /// <summary>The personal settings storage file of a solution or project (".user").</summary>
        UserExternalization = User,
        /// <summary>The shared settings storage file of a solution or project.</summary>
        ProjectExternalization = Solution,
    }
}

namespace JetBrains.Application.Configuration.Upgrade
{
    // JetBrains.Application.Configuration.Upgrade.IGlobalSettingsUpgrader
    public interface IGlobalSettingsUpgrader : JetBrains.Application.Configuration.Upgrade.ISettingsUpgrader
    {
        /// <summary>
        /// Bridges the two settings models: it takes the legacy XML source and the context-bound
        /// store to write into, and the lifetime bounds anything created during the upgrade.
        /// </summary>
        void Upgrade(JetBrains.Application.Configuration.IComponentSettingsProvider legacySettingsProvider, JetBrains.Application.Settings.IContextBoundSettingsStore boundSettingsStore, JetBrains.DataFlow.Lifetime upgradeLifetime);
    }
}

namespace JetBrains.Application.DataContext
{
    // JetBrains.Application.DataContext.DataRulePriorityClasses
    public static class DataRulePriorityClasses
    {
        /// <summary>
        /// As const fields, these values are copied into every assembly that uses them, so a change
        /// takes effect there only after recompiling. They are doubles like IDataRule.Priority, so
        /// values between 0, 1000 and 1000000 can also be written.
        /// </summary>
        public const double Default = 0;
        public const double Ambient = 1000;
        public const double Desperate = 1000000;
    }

    // JetBrains.Application.DataContext.IDataConstant
    public interface IDataConstant
    {
        /// <summary>
        /// Both members are annotated NotNull, so every constant has an id and a CLR type.
        /// </summary>
        [JetBrains.Annotations.NotNull()] string Id { get; }
        [JetBrains.Annotations.NotNull()] System.Type Type { get; }
    }

    // JetBrains.Application.DataContext.IDataContext
    public interface IDataContext
    {
        /// <summary>
        /// The class constraint lets null stand for a missing value, and the CanBeNull result means
        /// callers must check for it; DataConstant&lt;T&gt; ties the constant to the type returned,
        /// so no cast is needed.
        /// </summary>
        [JetBrains.Annotations.CanBeNull()] T GetData<T>([JetBrains.Annotations.NotNull()] JetBrains.Application.DataContext.DataConstant<T> dataConstant) where T : class;
        bool IsEmpty { get; }
    }

    // JetBrains.Application.DataContext.IDataContextProvider
    public interface IDataContextProvider
    {
        /// <summary>
        /// Not annotated, so callers cannot rely on getting a non-null context from this property.
        /// </summary>
        JetBrains.Application.DataContext.IDataContext DataContext { get; }
    }

    // JetBrains.Application.DataContext.IDataRule
    public interface IDataRule
    {
        [JetBrains.Annotations.NotNull()] string Name { get; }
        /// <summary>
        /// Evaluate returns object, so the compiler does not type the result; OutputType, with its
        /// Id and Type, is the only description the rule gives of what it produces.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.Application.DataContext.IDataConstant OutputType { get; }
        /// <summary>
        /// A double, compared against the constants in DataRulePriorityClasses.
        /// </summary>
        double Priority { get; }
        /// <summary>
        /// Receives the whole IDataContext, so a rule can call GetData for other constants while
        /// computing its own value.
        /// </summary>
        object Evaluate([JetBrains.Annotations.NotNull()] JetBrains.Application.DataContext.IDataContext context);
    }

    // JetBrains.Application.DataContext.IDataRuleProvider
    public interface IDataRuleProvider
    {
        /// <summary>
        /// Annotated NotNull, so a provider with no rules returns an empty sequence.
        /// </summary>
        [JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<JetBrains.Application.DataContext.IDataRule> GetDataRules();
    }

    // JetBrains.Application.DataContext.IFindDataRules
    public interface IFindDataRules
    {
        /// <summary>
        /// Three ways to select rules: those active now, those for a screen point
        /// (System.Windows.Point holds double coordinates), and those for a given control; each
        /// result is annotated NotNull.
        /// </summary>
        [JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<JetBrains.Application.DataContext.IDataRule> FindActiveDataRules();
        [JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<JetBrains.Application.DataContext.IDataRule> FindDataRulesAtPoint(System.Windows.Point ptScreen);
        [JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<JetBrains.Application.DataContext.IDataRule> FindDataRulesInControl([JetBrains.Annotations.NotNull()] JetBrains.UI.CrossFramework.EitherControl control);
    }
}

namespace JetBrains.Application.Env
{
    // JetBrains.Application.Env.IJetHost
    public interface IJetHost
    {
        /// <summary>
        /// Annotated NotNull, so every host exposes an environment.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.Application.Env.JetEnvironment Environment { get; }
    }

    // JetBrains.Application.Env.IProductCanBeStarted
    public interface IProductCanBeStarted
    {
        /// <summary>
        /// A double ordering value for this check among other IProductCanBeStarted implementations.
        /// </summary>
        double Priority { get; }
        /// <summary>
        /// Returns a data-flow property rather than a single verdict, so the answer can change
        /// while the lifetime lasts; the lifetime and the result are both annotated NotNull.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.DataFlow.IProperty<JetBrains.Application.Env.ProductCanBeStartedVerdict> CreateCanBeStarted([JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime);
    }

    // JetBrains.Application.Env.IProductConfigurationsProvider
    public interface IProductConfigurationsProvider
    {
        /// <summary>
        /// An array with no nullability annotation, so callers should allow for null as well as
        /// empty.
        /// </summary>
        string[] Configurations { get; }
    }

    // JetBrains.Application.Env.ProductCanBeStartedResolution
    public enum ProductCanBeStartedResolution
    {
        /// <summary>
        /// Affirmative is 0 and so is the default; the other three are negative outcomes split into
        /// temporary, graceful permanent and error permanent.
        /// </summary>
        Affirmative, 
        NegativeTemporary, 
        NegativePermanentGraceful, 
        NegativePermanentByError, 
    }
}

namespace JetBrains.Application.Env.Components
{
    // JetBrains.Application.Env.Components.IComponentStartupShutdown
    [System.Obsolete()]
    public interface IComponentStartupShutdown
    {
        /// <summary>
        /// Two parameterless hooks, one named for after startup and one for before shutdown; the
        /// interface is marked obsolete.
        /// </summary>
        void OnAfterStartup();
        void OnBeforeShutdown();
    }
}

namespace JetBrains.Application.ExceptionReport
{
    // JetBrains.Application.ExceptionReport.CredentialsVerificationResult
    public enum CredentialsVerificationResult
    {
        /// <summary>
        /// Ok is 0 and so is the default; the remaining members separate a user-name fault, a
        /// password fault, an unclear one of the two, and anything else.
        /// </summary>
        Ok, 
        UserNameProblem, 
        PasswordProblem, 
        UserNameOrPasswordProblem, 
        OtherProblem, 
    }

    // JetBrains.Application.ExceptionReport.ExceptionSubmissionAction
    public enum ExceptionSubmissionAction
    {
        /// <summary>
        /// Unspecified is declared last and is 2, so default(ExceptionSubmissionAction) is
        /// NewIssue, not Unspecified.
        /// </summary>
        NewIssue, 
        Comment, 
        Unspecified, 
    }

    // JetBrains.Application.ExceptionReport.ExceptionSubmissionStatus
    public enum ExceptionSubmissionStatus
    {
        /// <summary>
        /// Success is 0, so a status that was never assigned reads as Success.
        /// </summary>
        Success, 
        LoginProblem, 
        ConnectionProblem, 
        ContentProblem, 
    }

    // JetBrains.Application.ExceptionReport.IExceptionReportDataProvider
    public interface IExceptionReportDataProvider
    {
        /// <summary>
        /// Gets the exception itself and returns nothing, so any data it provides must be recorded
        /// through the exception object or elsewhere.
        /// </summary>
        void ProvideExceptionData([JetBrains.Annotations.NotNull()] System.Exception ex);
    }

    // JetBrains.Application.ExceptionReport.IExceptionReportService
    public interface IExceptionReportService
    {
        /// <summary>
        /// Log, Notify and RequireAction all take the same ExceptionData, so the method called is
        /// the only thing that tells them apart.
        /// </summary>
        void Log([JetBrains.Annotations.NotNull()] JetBrains.Application.ExceptionReport.ExceptionData exception);
        void Notify([JetBrains.Annotations.NotNull()] JetBrains.Application.ExceptionReport.ExceptionData exception);
        void RequireAction([JetBrains.Annotations.NotNull()] JetBrains.Application.ExceptionReport.ExceptionData exception);
    }

    // JetBrains.Application.ExceptionReport.IExceptionReportStrategy
    public interface IExceptionReportStrategy
    {
        /// <summary>
        /// The exception and service are annotated NotNull, but the task executor is not, so a
        /// strategy should allow for a null executor.
        /// </summary>
        void Process([JetBrains.Annotations.NotNull()] JetBrains.Application.ExceptionReport.ExceptionData exception, [JetBrains.Annotations.NotNull()] JetBrains.Application.ExceptionReport.IExceptionReportService service, JetBrains.Application.Progress.ITaskExecutor taskExecutor);
    }

    // JetBrains.Application.ExceptionReport.IExceptionStorageBehavior
    public interface IExceptionStorageBehavior
    {
        /// <summary>
        /// Read-only, so the choice of whether to store exceptions belongs to the implementer.
        /// </summary>
        bool StoreExceptions { get; }
    }

    // JetBrains.Application.ExceptionReport.IIssueTracker
    public interface IIssueTracker
    {
        /// <summary>
        /// Takes a progress indicator, annotated NotNull, so the submission can report progress
        /// while it runs.
        /// </summary>
        void SubmitFeedback(JetBrains.Application.ExceptionReport.LoginInformation loginInformation, [JetBrains.Annotations.NotNull()] string feedback, [JetBrains.Annotations.NotNull()] JetBrains.Application.Progress.IProgressIndicator progressIndicator);
        /// <summary>
        /// Proxy and parent window are not annotated NotNull, unlike exception, description and
        /// progress indicator.
        /// </summary>
        void SubmitException([JetBrains.Annotations.NotNull()] JetBrains.Application.ExceptionReport.ExceptionData exception, JetBrains.Application.ExceptionReport.LoginInformation loginInformation, [JetBrains.Annotations.NotNull()] string description, System.Net.IWebProxy proxy, System.Windows.Forms.IWin32Window parentWindow, [JetBrains.Annotations.NotNull()] JetBrains.Application.Progress.IProgressIndicator progressIndicator);
        /// <summary>
        /// Returns a nullable LoginInformation, so callers must handle a result with no value.
        /// </summary>
        JetBrains.Application.ExceptionReport.LoginInformation? Register();
        JetBrains.Application.ExceptionReport.CredentialsVerificationResult VerifyCredentials(JetBrains.Application.ExceptionReport.LoginInformation loginInformation, System.Net.IWebProxy proxy);
        /// <summary>
        /// Set-only, so a caller cannot read the flag back through this interface.
        /// </summary>
        bool IsInternal { set; }
    }

    // JetBrains.Application.ExceptionReport.SubmitProgressEventHandler
    public delegate void SubmitProgressEventHandler(object sender, JetBrains.Application.ExceptionReport.SubmitProgressEventArgs e);
}

namespace JetBrains.Application.FileSystemTracker
{
    // JetBrains.Application.FileSystemTracker.FileSystemTrackerDumpFlags
    public enum FileSystemTrackerDumpFlags
    {
        WatchersState = 0x1, 
        AccumulatedChanges = 0x2, 
        PendingChanges = 0x4, 
        /// <summary>
        /// The members are distinct bits, 1, 2 and 4, and All is 1 | 2 | 4 = 7. The enum has no
        /// [Flags] attribute, so ToString on a partial combination such as 3 prints "3" rather than
        /// member names, while 7 prints "All".
        /// </summary>
        All = WatchersState | AccumulatedChanges | PendingChanges, 
    }

    // JetBrains.Application.FileSystemTracker.IFileSystemTracker
    public interface IFileSystemTracker
    {
        /// <summary>
        /// These overloads take no lifetime and return a cookie, so the caller keeps the cookie and
        /// passes it to UnadviseChanges to stop watching.
        /// </summary>
        JetBrains.Application.FileSystemTracker.FileSystemTrackerRequestCookie AdviseFileChanges(JetBrains.Util.FileSystemPath filePath);

        JetBrains.Application.FileSystemTracker.FileSystemTrackerRequestCookie AdviseDirectoryChanges(JetBrains.Util.FileSystemPath directoryPath, bool watchRecursively);

        /// <summary>
        /// A params array, so one call can release several cookies at once.
        /// </summary>
        void UnadviseChanges(params JetBrains.Application.FileSystemTracker.FileSystemTrackerRequestCookie[] requestCookies);
        /// <summary>
        /// These overloads take a lifetime and still return a cookie.
        /// </summary>
        JetBrains.Application.FileSystemTracker.FileSystemTrackerRequestCookie AdviseFileChanges(JetBrains.DataFlow.Lifetime lifetime, JetBrains.Util.FileSystemPath filePath);
        JetBrains.Application.FileSystemTracker.FileSystemTrackerRequestCookie AdviseDirectoryChanges(JetBrains.DataFlow.Lifetime lifetime, JetBrains.Util.FileSystemPath directoryPath, bool watchRecursively);

        /// <summary>
        /// These overloads return void, so the lifetime is the only handle the caller holds on the
        /// subscription; changes are delivered as FileSystemChangeDelta to the callback.
        /// </summary>
        void AdviseFileChanges(JetBrains.DataFlow.Lifetime lifetime, JetBrains.Util.FileSystemPath path, System.Action<JetBrains.ProjectModel.FileSystemChangeDelta> onChangeAction);

        void AdviseDirectoryChanges(JetBrains.DataFlow.Lifetime lifetime, JetBrains.Util.FileSystemPath path, bool watchRecursively, System.Action<JetBrains.ProjectModel.FileSystemChangeDelta> onChangeAction);
        /// <summary>
        /// paths defaults to null, so a call with no argument passes null to the implementation.
        /// </summary>
        void CommitChanges(JetBrains.Util.FileSystemPath[] paths = null);
        bool Enabled { get; set; }
        [System.Obsolete("Use SuppressAutoCommit instead")]
        JetBrains.DataFlow.IProperty<bool /* bool */> AutoCommitEnabled { get; }
        /// <summary>
        /// Takes a lifetime and a suppresser object, so suppression is tied to that lifetime and
        /// attributed to that object.
        /// </summary>
        void SuppressAutoCommit(JetBrains.DataFlow.Lifetime lifetime, object suppresser);
        /// <summary>
        /// flags defaults to All (7), so a plain call dumps watcher state, accumulated changes and
        /// pending changes under the prefix.
        /// </summary>
        void DumpState(System.IO.TextWriter writer, JetBrains.Util.FileSystemPath prefix, JetBrains.Application.FileSystemTracker.FileSystemTrackerDumpFlags flags = JetBrains.Application.FileSystemTracker.FileSystemTrackerDumpFlags.All);
        void CheckConsistency();
        void IgnoreChangesInFolder(JetBrains.DataFlow.Lifetime lifetime, JetBrains.Util.FileSystemPath folderPath);
        /// <summary>
        /// A signal of FileSystemChange, separate from the per-path callbacks registered through
        /// the Advise overloads.
        /// </summary>
        JetBrains.DataFlow.ISignal<JetBrains.ProjectModel.FileSystemChange> Changed { get; }
    }
}

namespace JetBrains.Application.Install
{
    // JetBrains.Application.Install.IAssemblyAttributeInstaller
    public interface IAssemblyAttributeInstaller<in TAttribute> where TAttribute : System.Attribute
    {
        /// <summary>
        /// TAttribute is contravariant (in), so an installer for a base attribute type can be used
        /// where an installer for a derived attribute type is expected; a null result is allowed.
        /// </summary>
        [JetBrains.Annotations.CanBeNull()] JetBrains.Application.Install.InstallationData.InstallationData Install([JetBrains.Annotations.NotNull()] JetBrains.Application.Install.Installer installer, [JetBrains.Annotations.NotNull()] System.Reflection.Assembly assembly, [JetBrains.Annotations.NotNull()] TAttribute attribute);
    }

    // JetBrains.Application.Install.IRequiresCommit
    public interface IRequiresCommit
    {
        /// <summary>
        /// Gets the installer and returns InstallationData with no nullability annotation.
        /// </summary>
        JetBrains.Application.Install.InstallationData.InstallationData Commit(JetBrains.Application.Install.Installer installer);
    }

    // JetBrains.Application.Install.IStaticInstaller
    public interface IStaticInstaller
    {
        [JetBrains.Annotations.CanBeNull()] JetBrains.Application.Install.InstallationData.InstallationData InstallStatic(JetBrains.Application.Install.Installer installer);
    }

    // JetBrains.Application.Install.ITypeAttributeInstaller
    public interface ITypeAttributeInstaller
    {
        /// <summary>
        /// The attribute arrives as object, so the implementer casts it to the attribute type it
        /// handles.
        /// </summary>
        [JetBrains.Annotations.CanBeNull()] JetBrains.Application.Install.InstallationData.InstallationData InstallInstance(JetBrains.Application.Install.Installer installer, [JetBrains.Annotations.NotNull()] System.Type attributeOwner, [JetBrains.Annotations.NotNull()] object attributeInstance);
    }

    // JetBrains.Application.Install.InstallerVsVersionAffinity
    public enum InstallerVsVersionAffinity
    {
        /// <summary>
        /// Neutral is 0 and so is the default.
        /// </summary>
        Neutral, 
        Specific, 
        CallAlways, 
    }

    // JetBrains.Application.Install.RegistrationStage
    public enum RegistrationStage
    {
        /// <summary>
        /// Register is 0, so default(RegistrationStage) is Register.
        /// </summary>
        Register, 
        Unregister, 
    }
}

namespace JetBrains.Application.Install.InstallationData
{
    // JetBrains.Application.Install.InstallationData.InstallationMacroName
    public enum InstallationMacroName
    {
        /// <summary>
        /// Values run from 0 in declaration order, with ProductVersionSuffix at 4.
        /// </summary>
        PackageCodeBase, 
        SystemDir, 
        ProductBinariesDir, 
        DateTime, 
        /// <summary>The product version as the suffix of the product's per-version names and keys.</summary>
        ProductVersionSuffix,
    }

    // JetBrains.Application.Install.InstallationData.InstallationSourceDirRoot2
    public enum InstallationSourceDirRoot2
    {
        /// <summary>
        /// ProductBinariesDir is 0 and so is the default.
        /// </summary>
        ProductBinariesDir, 
        ReferencesDirectories, 
    }

    // JetBrains.Application.Install.InstallationData.InstallationTargetDirRoot
    public enum InstallationTargetDirRoot
    {
        /// <summary>
        /// InstallDir is 0 and so is the default.
        /// </summary>
        InstallDir, 
        DevEnvInstallDir, 
        DevEnvRootDir, 
    }

    // JetBrains.Application.Install.InstallationData.InstalledRegistryHive
    public enum InstalledRegistryHive
    {
        /// <summary>
        /// Hkcr is 0 and so is the default; the members are numbered 0 to 3.
        /// </summary>
        Hkcr, 
        Hklm, 
        Hkcu, 
        Hkmu, 
    }

    // JetBrains.Application.Install.InstallationData.InstalledRegistryValueType
    public enum InstalledRegistryValueType
    {
        /// <summary>
        /// Dword is 0 and so is the default.
        /// </summary>
        Dword, 
        String, 
        Binary, 
    }
}

namespace JetBrains.Application.License
{
    // JetBrains.Application.License.ILicenseSupport
    public interface ILicenseSupport
    {
        /// <summary>
        /// Annotated NotNull, so it always returns license data for the key and names given.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.Application.License.LicenseData CreateLicenseData(string licenseKey, string userName, string companyName);
        [JetBrains.Annotations.NotNull()] string ProductGuid { get; }
        int FreeTrialPeriod { get; }
        int FeedbackRequestPeriod { get; }
        int LeftDaysNotification { get; }
        [JetBrains.Annotations.CanBeNull()] string GetLicenseAgreement(JetBrains.Application.License.LicenseType licenseType);
        System.DateTime ProductBuiltDateUsedForSubscriptionCheck { get; }
        /// <summary>
        /// May return null, so callers must handle a missing license; SaveLicense writes to the
        /// same kind of settings table that this method reads.
        /// </summary>
        [JetBrains.Annotations.CanBeNull()] JetBrains.Application.License.LicenseData LoadLicense(JetBrains.Util.DataStructures.ISettingsTable settings, JetBrains.Util.FileSystemPath installDir);
        void SaveLicense(JetBrains.Application.License.LicenseData license, JetBrains.Util.DataStructures.ISettingsTable settings);
        string ProductFamily { get; }
        int Version { get; }
        string GetLicenseServerEdition(JetBrains.Application.ProductEdition edition);
        System.Collections.Generic.IEnumerable<JetBrains.Application.ProductEdition> Editions { get; }
        /// <summary>
        /// Turns an integer edition code into a ProductEdition, using the application descriptor
        /// passed in.
        /// </summary>
        JetBrains.Application.ProductEdition DecodeProductEdition(int editionCode, IApplicationDescriptor descriptor);
    }
}

namespace JetBrains.Application.PerformanceTracking
{
    // JetBrains.Application.PerformanceTracking.IPerformanceTracking
    public interface IPerformanceTracking
    {
        /// <summary>
        /// LogStart and LogEnd take the same pair of strings, so one start and its end are matched
        /// by actionId and testName.
        /// </summary>
        void LogStart(string actionId, string testName);

        void LogEnd(string actionId, string testName);
    }

    // JetBrains.Application.PerformanceTracking.IPerformanceTrackingReporter
    public interface IPerformanceTrackingReporter
    {
        /// <summary>
        /// The result arrives as a single string.
        /// </summary>
        void Report(string result);
    }
}

namespace JetBrains.Application.PersistentMap
{
    // JetBrains.Application.PersistentMap.CacheLoad
    public enum CacheLoad
    {
        /// <summary>
        /// Lazy is 0 and so is the default.
        /// </summary>
        Lazy, 
        FullSync, 
        FullAsync, 
    }

    // JetBrains.Application.PersistentMap.IKeyValueDb
    public interface IKeyValueDb : System.IDisposable
    {
        JetBrains.Application.PersistentMap.KeyValueDbStatus Status { get; }
        /// <summary>
        /// Returns another IKeyValueDb, which is itself IDisposable; IsSnapshot is how callers can
        /// tell such an instance apart.
        /// </summary>
        JetBrains.Application.PersistentMap.IKeyValueDb OpenSnapshot();
        /// <summary>
        /// The lifetime parameter defaults to default(Lifetime), so callers may omit it.
        /// </summary>
        JetBrains.Application.PersistentMap.IKeyValueDbTransaction StartTransaction(JetBrains.DataFlow.Lifetime lifetime = default(JetBrains.DataFlow.Lifetime));
        bool IsSnapshot { get; }
        JetBrains.DataFlow.Lifetime Lifetime { get; }
        bool RemoveOnClose { get; set; }
    }

    // JetBrains.Application.PersistentMap.IKeyValueDbDriver<TDbOpenParams, TMapOpenParams>
    public interface IKeyValueDbDriver<TDbOpenParams, TMapOpenParams>
    {
        JetBrains.Application.PersistentMap.IKeyValueDb OpenDb(TDbOpenParams dbOpenParams, [JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime);
        /// <summary>
        /// TKey and TValue are chosen per call and are independent of the driver's type parameters,
        /// so one driver can open maps of any key and value types.
        /// </summary>
        JetBrains.Application.PersistentMap.IPersistentSortedMap<TKey, TValue> GetMap<TKey, TValue>(JetBrains.Application.PersistentMap.IKeyValueDb db, TMapOpenParams mapOpenParamsBase);
        System.Collections.Generic.ICollection<TKey> GetAsKeyCollection<TKey>(JetBrains.Application.PersistentMap.IKeyValueDb db, TMapOpenParams mapOpenParamsBase);
    }

    // JetBrains.Application.PersistentMap.IManyToManyDb
    public interface IManyToManyDb<TA, TB, TACol, TBCol> : System.IDisposable where TACol : System.Collections.Generic.ICollection<TA> where TBCol : System.Collections.Generic.ICollection<TB>
    {
        /// <summary>
        /// Add and Remove work on one pair; the Put overloads below work on one element paired with
        /// a whole collection.
        /// </summary>
        void Add(TA a, TB b);

        void Remove(TA a, TB b);
        /// <summary>
        /// When TA and TB, or TACol and TBCol, are the same type, the two Put overloads share a
        /// signature and calls to them cannot be resolved; the same holds for the two indexers
        /// below.
        /// </summary>
        void Put(TA a, TBCol b);

        void Put(TACol a, TB b);
        void RemoveByA(TA a);
        void RemoveByB(TB b);
        TBCol this[TA a] { get; set; }
        TACol this[TB b] { get; set; }
        /// <summary>
        /// GetByA and GetByB have distinct names, so they stay callable even when TA and TB are the
        /// same type.
        /// </summary>
        TBCol GetByA(TA a);
        TACol GetByB(TB b);
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TA, TBCol>> EnumerateA();
        /// <summary>
        /// The pair is inverted here: the key is the TACol collection and the value is the single
        /// TB.
        /// </summary>
        System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TACol, TB>> EnumerateB();
        /// <summary>
        /// Returns a transaction typed with this db's four type parameters; the lifetime defaults
        /// to default(Lifetime).
        /// </summary>
        JetBrains.Application.PersistentMap.IManyToManyDbTransaction<TA, TB, TACol, TBCol> StartTransaction(JetBrains.DataFlow.Lifetime lifetime = default(JetBrains.DataFlow.Lifetime));
    }

    // JetBrains.Application.PersistentMap.IPersistentMapWithTransaction
    internal interface IPersistentMapWithTransaction
    {
        System.Collections.Generic.ICollection<T> AsKeyCollection<T>();
        /// <summary>
        /// Both methods take the transaction as an argument, so removals and additions are recorded
        /// against that transaction rather than applied through it.
        /// </summary>
        void AddRemoveEntityToTransaction<TKey>(JetBrains.Application.PersistentMap.IKeyValueDbTransaction transaction, TKey obj);
        void AddAddEntityToTransaction<TKey, TValue>(JetBrains.Application.PersistentMap.IKeyValueDbTransaction transaction, TKey key, TValue val);
        /// <summary>
        /// The commit flag chooses whether the recorded changes are committed when the transaction
        /// is disposed.
        /// </summary>
        void DisposeTransaction(JetBrains.Application.PersistentMap.IKeyValueDbTransaction transaction, bool commit);
    }

    // JetBrains.Application.PersistentMap.IUnsafeMarshaller<T>
    public interface IUnsafeMarshaller<T>
    {
        /// <summary>
        /// Two ways to size a value: one fixed size for the type, and GetMarshalledSize for one
        /// argument.
        /// </summary>
        int FixedSize { get; }
        int GetMarshalledSize(T arg);
        /// <summary>
        /// Writes through a raw pointer, so the caller must supply a buffer at least maxlen bytes
        /// long; the int result is returned to the caller.
        /// </summary>
        unsafe /* C# unsafe */ int Marshal(T arg, byte* buffer, int maxlen);
        /// <summary>
        /// Reads len bytes from the pointer back into a T.
        /// </summary>
        unsafe /* C# unsafe */ T Unmarshal(byte* serializedData, int len);
    }

    // JetBrains.Application.PersistentMap.KeyValueDbStatus
    public enum KeyValueDbStatus
    {
        /// <summary>
        /// Ready is 0 and so is the default.
        /// </summary>
        Ready, 
        Closed, 
        Corrupted, 
    }

    // JetBrains.Application.PersistentMap.ReplacementPolicy
    public enum ReplacementPolicy
    {
        LRU, 
        PLRU, 
        SLRU, 
    }

    // JetBrains.Application.PersistentMap.WriteMiss
    public enum WriteMiss
    {
        WriteAllocate, 
        NoWriteAllocate, 
    }
}

namespace JetBrains.Application.PluginSupport
{
    // JetBrains.Application.PluginSupport.IMyClass
    internal interface IMyClass
    {
        void Foo();
    }

    // JetBrains.Application.PluginSupport.IPluginSource
    public interface IPluginSource
    {
        /// <summary>
        /// Returns a collection of source infos with no nullability annotation.
        /// </summary>
        System.Collections.Generic.ICollection<JetBrains.Application.PluginSupport.PluginSourceInfo> DiscoverPluginSourceInfo();
    }
}

namespace JetBrains.Application.Progress
{
    // JetBrains.Application.Progress.ITaskExecutor
    public interface ITaskExecutor
    {
        /// <summary>
        /// InstantHandle means the task delegate is used during the call and not kept afterwards;
        /// the bool result goes back to the caller.
        /// </summary>
        bool ExecuteTask([JetBrains.Annotations.NotNull()] string name, JetBrains.Application.Progress.TaskCancelable cancelable, [JetBrains.Annotations.InstantHandle()] [JetBrains.Annotations.NotNull()] System.Action<JetBrains.Application.Progress.IProgressIndicator> task);
    }

    // JetBrains.Application.Progress.TaskCancelable
    public enum TaskCancelable
    {
        /// <summary>
        /// No is 0, so default(TaskCancelable) is No.
        /// </summary>
        No, 
        Yes, 
    }
}

namespace JetBrains.Application.Settings
{
    // JetBrains.Application.Settings.IContextBoundSettingsStore
    public interface IContextBoundSettingsStore
    {
        /// <summary>
        /// In these members, keyIndices maps SettingsKey to an index object, and where it is
        /// optional it defaults to null. Pure marks reads that change no observable state.
        /// </summary>
        [JetBrains.Annotations.Pure()] object GetValue([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsScalarEntry entry, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        /// <summary>
        /// Takes a list of entries and returns an array, annotated NotNull.
        /// </summary>
        [JetBrains.Annotations.Pure()][JetBrains.Annotations.NotNull()] object[] GetValues([JetBrains.Annotations.NotNull()] System.Collections.Generic.IList<JetBrains.Application.Settings.SettingsScalarEntry> entries, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        /// <summary>
        /// value is annotated NotNull, so null cannot be stored through SetValue; ResetValue takes
        /// only the entry and key indices.
        /// </summary>
        void SetValue([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsScalarEntry entry, [JetBrains.Annotations.NotNull()] object value, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        void ResetValue([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsScalarEntry entry, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        [JetBrains.Annotations.Pure()][JetBrains.Annotations.CanBeNull()] object GetIndexedValue([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedEntry entry, [JetBrains.Annotations.NotNull()] object entryIndex, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);

        /// <summary>
        /// keyIndices comes before value here, and C# requires optional parameters to come last, so
        /// it has no default and must always be passed, even as null.
        /// </summary>
        void SetIndexedValue([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedEntry entry, [JetBrains.Annotations.NotNull()] object entryIndex, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices, [JetBrains.Annotations.NotNull()] object value);
        void RemoveIndexedValue([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedEntry entry, [JetBrains.Annotations.NotNull()] object entryIndex, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        void CreateIndexedKey([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedKey key, [JetBrains.Annotations.NotNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        void DeleteIndexedKey([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedKey key, [JetBrains.Annotations.NotNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        /// <summary>
        /// Takes a plain SettingsKey, unlike CreateIndexedKey and DeleteIndexedKey, which take a
        /// SettingsIndexedKey.
        /// </summary>
        [JetBrains.Annotations.Pure()] bool IsIndexedKeyDefined([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsKey key, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);

        [JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<JetBrains.Application.Settings.ISettingsStorageMountPoint> InvolvedMountPoints { get; }

        [System.Obsolete("Cannot now be changing readability on a running context-bound.")]
        bool IsIgnoringReadonlyFlag { get; set; }
        [JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.ISettingsStore SettingsStore { get; }
        [JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.ISettingsSchema Schema { get; }
        /// <summary>
        /// keyRoot may be null, and the result is a SettingsStoreChangeArgs, the same type the
        /// Changed signal carries.
        /// </summary>
        [JetBrains.Annotations.Pure()][JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsStoreChangeArgs GetSnapshot([JetBrains.Annotations.CanBeNull()] JetBrains.Application.Settings.SettingsKey keyRoot, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        /// <summary>
        /// Returns the indexed values as an object-to-object dictionary, so index and value both
        /// need casts.
        /// </summary>
        [JetBrains.Annotations.NotNull()]
        [JetBrains.Annotations.Pure()] System.Collections.Generic.IDictionary<object, object> EnumIndexedValues([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedEntry entry, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);
        /// <summary>
        /// parentKeyIndices has no default, so every caller must pass it, even as null.
        /// </summary>
        [JetBrains.Annotations.Pure()][JetBrains.Annotations.NotNull()] System.Collections.Generic.IEnumerable<object /* object */> EnumIndexedKey([JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsIndexedKey key, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> parentKeyIndices);
    }

    // JetBrains.Application.Settings.IContextBoundSettingsStoreLive
    public interface IContextBoundSettingsStoreLive : JetBrains.Application.Settings.IContextBoundSettingsStore, JetBrains.Application.Settings.ISettingsChangedEventSource
    {
         /// <summary>
         /// Adds live access on top of the store: a typed property for one scalar entry, valid for
         /// the given lifetime.
         /// </summary>
         JetBrains.DataFlow.IProperty<TValue> GetValueProperty<TValue>([JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime, [JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.SettingsScalarEntry entry, [JetBrains.Annotations.CanBeNull()] System.Collections.Generic.IDictionary<JetBrains.Application.Settings.SettingsKey, object /* object */> keyIndices = null);

        /// <summary>
        /// A list-events view of the mount points, alongside the plain sequence
        /// InvolvedMountPoints.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.DataFlow.IListEvents<JetBrains.Application.Settings.ISettingsStorageMountPoint> InvolvedMountPointsLive { get; }
    }

    // JetBrains.Application.Settings.IHaveDefaultSettingsStream
    public interface IHaveDefaultSettingsStream
    {
        /// <summary>
        /// Takes a lifetime and may return null, so callers must handle a source with no default
        /// stream.
        /// </summary>
        [JetBrains.Annotations.CanBeNull()] System.IO.Stream GetDefaultSettingsStream([JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime);
        [JetBrains.Annotations.NotNull()] string Name { get; }
    }

    // JetBrains.Application.Settings.IIsAvailable
    public interface IIsAvailable
    {
        /// <summary>
        /// Decides availability from an IDataContext alone.
        /// </summary>
        bool IsAvailable([JetBrains.Annotations.NotNull()] JetBrains.Application.DataContext.IDataContext context);
    }

    // JetBrains.Application.Settings.IIsAvailableOptimization
    public interface IIsAvailableOptimization : JetBrains.Application.Settings.IIsAvailable
    {
        /// <summary>
        /// Creates a group that starts with no items; items are added through
        /// IIsAvailableOptimizedGroup.TryAddItem.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.IIsAvailableOptimizedGroup CreateEmptyGroup();
    }


    // JetBrains.Application.Settings.IIsAvailableOptimizedGroup
    public interface IIsAvailableOptimizedGroup
    {
        /// <summary>
        /// Each item is registered with its own IIsAvailable and lifetime, and the bool result
        /// tells the caller whether the group took it.
        /// </summary>
        bool TryAddItem([JetBrains.Annotations.NotNull()] JetBrains.DataFlow.Lifetime lifetime, [JetBrains.Annotations.NotNull()] object item, [JetBrains.Annotations.NotNull()] JetBrains.Application.Settings.IIsAvailable availability);

        /// <summary>
        /// Receives a non-generic IList together with the context, rather than returning a result.
        /// </summary>
        void EvaluateItems([JetBrains.Annotations.NotNull()] System.Collections.IList items, [JetBrains.Annotations.NotNull()] JetBrains.Application.DataContext.IDataContext context);
        System.Collections.Generic.IEnumerable<object> Items { get; }
    }

    // JetBrains.Application.Settings.IProvider<TItem>
    public interface IProvider<TItem>
    {
        /// <summary>
        /// Exposes the items as collection events rather than a plain sequence.
        /// </summary>
        JetBrains.DataFlow.ICollectionEvents<TItem> Items { get; }
    }

    // JetBrains.Application.Settings.ISettingsChangedEventSource
    public interface ISettingsChangedEventSource
    {
        /// <summary>
        /// Annotated NotNull and carries SettingsStoreChangeArgs, the same type GetSnapshot
        /// returns.
        /// </summary>
        [JetBrains.Annotations.NotNull()] JetBrains.DataFlow.ISignal<JetBrains.Application.Settings.SettingsStoreChangeArgs> Changed { get; }
    }
}
