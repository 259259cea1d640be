/*
 * Exposes Visual Studio shell COM services to the component model through a map of deferred
 * descriptors keyed by interface type. The constructor builds a VsServiceMap over the shell
 * provider and registers each common service under every interface version listed for it. It then
 * registers wrapper types and bans the raw interfaces they cover. The catalog-taking constructor
 * also lets IExposeVsServices parts register. All registration ends in RegisterCore, which stores
 * at most one descriptor per type; Resolve unwraps Lazy requests before a direct lookup, and
 * factories and lookups assert access on the dispatcher current when the map was built.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.Application.Extensibility;
using JetBrains.Application.Parts;
using JetBrains.Util;
using JetBrains.Annotations;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.VSHelp;
using Microsoft.VisualStudio.VSHelp80;
using JetBrains.DataFlow;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using ShimShell = JetBrains.VsIntegration.Interop.Shim.Shell;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;

namespace JetBrains.VsIntegration.Application
{
    public static class TypesInstantiatorEx
    {
        /// <summary>
        /// Mirrors the instances a TypesInstantiator produces into a read-only collection. The View
        /// callbacks hold the write token: they add an instance when it appears and remove it when
        /// it goes away within the given lifetime, while callers only get the events view.
        /// </summary>
        public static ICollectionEvents<TInterface> ToCollectionEvents<TInterface, TX>([NotNull] this TypesInstantiator<TInterface, TX> thіs, [NotNull] Lifetime lifetime)
            where TInterface : class where TX : PartAttribute
        {
            if (thіs == null) throw new ArgumentNullException("thіs");
            if (lifetime == null) throw new ArgumentNullException("lifetime");

            // The token and the collection share one name, e.g.
            // "TypesInstantiator[IFoo].Collection" when TInterface is named IFoo.
            var token = new StandardPreconditions.ReadonlyToken(string.Format("TypesInstantiator[{0}].Collection", typeof(TInterface).Name));
            var retval = CollectionValidator.EnsureReadonly(new CollectionEvents<TInterface>(lifetime, string.Format("TypesInstantiator[{0}].Collection", typeof (TInterface).Name), new JetHashSet<TInterface>(), true), token);
            thіs.View(lifetime, value => retval.Add(value, token), value => retval.Remove(value, token));
            return retval;
        }
    }

    /// <summary>
    /// Container for classic COM interfaces exposed by the Shell (like IVs*).
    /// </summary>
	public class VsServiceProviderComponentContainer: IComponentContainer
	{
        /// <summary>
        /// Bounds the catalog views started by DiscoverInterfaceWrappersInCatalog.
        /// </summary>
        private readonly Lifetime myLifetime;
        private readonly VsServiceMap myVsServiceMap;

        /// <summary>
        /// The map must exist before anything registers, and the common services go in before the
        /// wrappers and bans. Each interface type can be registered once, so a later duplicate is
        /// logged and dropped rather than replacing the earlier entry.
        /// </summary>
        public VsServiceProviderComponentContainer([NotNull] Lifetime lifetime, [NotNull] IServiceProvider vsServiceProvider)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (vsServiceProvider == null) throw new ArgumentNullException("vsServiceProvider");

            myVsServiceMap = new VsServiceMap(vsServiceProvider);
            myLifetime = lifetime;
            RegisterCommonVsServices(myVsServiceMap);
            RegisterInterfaceWrappers(myVsServiceMap);
        }

        // We register all the interfaces we are interested in; if there is more than one version
        // of an interface, each version is queried and registered separately.
        private static void RegisterCommonVsServices(VsServiceMap map)
        {
            // Each As call adds one entry keyed by that interface; e.g.
            // As<IVsSolutionBuildManager2>() stores a factory that asks for
            // SVsSolutionBuildManager with the GUID of IVsSolutionBuildManager2.
            map.QueryService<SVsSolutionBuildManager>()
                .As<IVsSolutionBuildManager>()
                .As<IVsSolutionBuildManager2>()
                .As<IVsSolutionBuildManager3>();

            map.QueryService<SVsTrackProjectDocuments>()
                .As<IVsTrackProjectDocuments2>();

            map.QueryService<SVsTextManager>()
                .As<IVsTextManager>()
                .As<IVsHiddenTextManager>()
                .As<IVsTextManager2>();

            map.QueryService<SLocalRegistry>()
                .As<ILocalRegistry>()
                .As<ILocalRegistry2>();
            map.QueryService<SOleComponentManager>()
                .As<IOleComponentManager>();

            map.QueryService<SVsUIShell>()
                .As<IVsUIShell>()
                .As<IVsUIShell2>();
            map.QueryService<Microsoft.VisualStudio.VSHelp.SVsHelp>()
                .As<Help>()
                .As<Help2>();

            // The service type and the first interface are the same type here, so its GUID is used
            // for both the service and the interface.
            map.QueryService<EnvDTE.IVsProfferCommands>()
                .As<EnvDTE.IVsProfferCommands>()
                .As<IVsProfferCommands2>()
                .As<IVsProfferCommands3>();

            map.QueryService<SVsFontAndColorCacheManager>()
                .As<IVsFontAndColorCacheManager>();

            map.QueryService<SVsQueryEditQuerySave>()
                .As<IVsQueryEditQuerySave2>();

            map.QueryService<SVsCodeDefView>().As<IVsCodeDefView>();

            // LazyOnly marks both debugger entries as lazy-only, including IVsDebugger, which was
            // registered before the call.
            map.QueryService<SVsShellDebugger>().As<IVsDebugger>().As<IVsDebugger2>().LazyOnly();

            map.QueryService<SDTE>().As<DTE>().As<DTE2>();

            map.QueryService<SVsCmdNameMapping>().As<IVsCmdNameMapping>();
            map.QueryService<SProfferService>().As<IProfferService>();
            map.QueryService<SUIHostLocale>().As<IUIHostLocale>();
            map.QueryService<SVsAppCommandLine>().As<IVsAppCommandLine>();
            map.QueryService<SVsClassView>().As<IVsClassView>().LazyOnly();

            map.QueryService<SVsExternalFilesManager>().As<IVsExternalFilesManager>();
            map.QueryService<SVsFileChangeEx>().As<IVsFileChangeEx>(); 
            map.QueryService<SVsFontAndColorStorage>().As<IVsFontAndColorStorage>();
            map.QueryService<SVsLaunchPad>().As<IVsLaunchPad>().As<IVsLaunchPad2>();
            map.QueryService<SVsLinkedUndoTransactionManager>().As<IVsLinkedUndoTransactionManager>();
            map.QueryService<SVsObjBrowser>().As<IVsObjBrowser>().LazyOnly();
            map.QueryService<SVsObjectManager>().As<IVsObjectManager2>().LazyOnly();
            map.QueryService<SVsOutputWindow>().As<IVsOutputWindow>().LazyOnly();
            map.QueryService<SVsRegisterEditors>().As<IVsRegisterEditors>(); 
            map.QueryService<SVsRegisterPriorityCommandTarget>().As<IVsRegisterPriorityCommandTarget>(); 
            map.QueryService<SVsSolution>().As<IVsSolution>();
            map.QueryService<SVsUIShellOpenDocument>().As<IVsUIShellOpenDocument>();
            map.QueryService<SVsWebBrowsingService>().As<IVsWebBrowsingService>();
            map.QueryService<SVsActivityLog>().As<IVsActivityLog>();
            map.QueryService<EnvDTE.IVsExtensibility>().As<IVsExtensibility3>();
        }

        /// <summary>
        /// Runs the two-argument constructor first, so the common services, wrappers and bans are
        /// in the map before catalog parts register.
        /// </summary>
        public VsServiceProviderComponentContainer([NotNull] Lifetime lifetime, [NotNull] IServiceProvider vsServiceProvider, [NotNull] IPartsCatalogueSet catalogset)
            :this(lifetime, vsServiceProvider)
        {
            DiscoverInterfaceWrappersInCatalog(catalogset);
        }

        /// <summary>
        /// Creates the IExposeVsServices parts marked with WrapVsInterfacesAttribute in the catalog
        /// set. Each one registers into this map as it becomes available during the container's
        /// lifetime.
        /// </summary>
        public void DiscoverInterfaceWrappersInCatalog([NotNull] IPartsCatalogueSet catalogset)
        {
            if (catalogset == null) throw new ArgumentNullException("catalogset");
            new TypesInstantiator<IExposeVsServices, WrapVsInterfacesAttribute>(myLifetime, catalogset)
                .View(myLifetime, (lifeWrapper, wrapper) => wrapper.Register(myVsServiceMap));
        }
	
        /// <summary>
        /// The dependee is not consulted, so both resolution paths give the same answer for a type,
        /// including null when the map does not hold it.
        /// </summary>
        IObjectDescriptor IComponentContainer.Resolve(Type type, IComponentDescriptor dependee)
        {
            return myVsServiceMap.Resolve(type);
        }

        IObjectDescriptor IComponentContainer.ResolveDynamic(Type type)
        {
            return myVsServiceMap.Resolve(type);
        }
        
        /// <summary>
        /// Interface implementations which should be wrapped are registered here.
        /// Ban all COM wrappers (extends, but not a strict list)
        ///     and all the other managed interfaces we don't want to be requested raw
        /// </summary>
        private static void RegisterInterfaceWrappers(VsServiceMap map)
        {
            var sp = map.VsServiceProvider;
            // Requesting IServiceProvider resolves to an entry whose factory throws, with this
            // text appended. Code that needs the provider asks for RawVsServiceProvider,
            // registered next.
            map.Ban<IServiceProvider>("You should not be requesting the Visual Studio Service Provider. Its interfaces are already exposed with the Component Model. Request the particular interface you need.");

            map.Wrapper(() => new RawVsServiceProvider(sp));

            // Wrapper infers its key from the lambda's return type, so this entry is keyed by the
            // shim type ShimShell.IVsMonitorSelection and the raw IVsMonitorSelection and
            // IVsMonitorSelection2 are banned. The shim's factory still reaches the raw service
            // through the provider directly, not through the map.
            map
                .Wrapper(() => new ShimShell.IVsMonitorSelection(IServiceProviderEx.GetService<SVsShellMonitorSelection, IVsMonitorSelection>(sp)), VsServiceMap.LazyOptions.LazyOrNot)
                .Ban<IVsMonitorSelection>()
                .Ban<IVsMonitorSelection2>();

            map.Wrapper(() => new ShimShell.IVsRunningDocumentTable(IServiceProviderEx.GetService<SVsRunningDocumentTable, IVsRunningDocumentTable>(sp)), VsServiceMap.LazyOptions.LazyOrNot)
                .Ban<IVsRunningDocumentTable>()
                .Ban<IVsRunningDocumentTable2>();

            map
                .Wrapper(() => new ShimShell.IVsShell(IServiceProviderEx.GetService<SVsShell, IVsShell>(sp)), VsServiceMap.LazyOptions.LazyOrNot)
                .Ban<IVsShell>()
                .Ban<IVsShell2>();

            // The command dispatcher is exposed only as VsUIHostCommandDispatcher, and
            // IOleCommandTarget is banned for resolution through this container.
            map.Wrapper(() => new VsUIHostCommandDispatcher(IServiceProviderEx.GetService<SUIHostCommandDispatcher, IOleCommandTarget>(sp)), VsServiceMap.LazyOptions.LazyOrNot)
                .Ban<IOleCommandTarget>();
        }
        
		/// <summary>
		/// Maps Visual Studio interfaces to the component descriptors that create them on the UI thread.
        /// </summary>
		public class VsServiceMap
		{
			/// <summary>
			/// The shell provider the service factories query; public so RegisterInterfaceWrappers
			/// can build wrapper factories over it.
			/// </summary>
			public readonly IServiceProvider VsServiceProvider;
            /// <summary>
            /// RegisterService is captured once as a delegate, so each QueryServiceProxy calls it
            /// without holding the map.
            /// </summary>
            private readonly Func<Type, Type, DeferredComponentDescriptorWithLazyFlag> myFRegisterRervice;
            /// <summary>
            /// One descriptor per interface type; Dictionary.Add rejects a second registration of
            /// the same type, and RegisterCore turns that into a logged failure.
            /// </summary>
            private readonly Dictionary<Type, DeferredComponentDescriptorWithLazyFlag> myMapDescriptors = new Dictionary<Type, DeferredComponentDescriptorWithLazyFlag>();
            /// <summary>
            /// The dispatcher of the thread that constructs the map; factories and ResolveRegular
            /// assert they run on it.
            /// </summary>
            private readonly JetBrains.Threading.JetDispatcher Dispatcher = JetBrains.Threading.JetDispatcher.CurrentDispatcher;

            public VsServiceMap([NotNull] IServiceProvider vsServiceProvider)
            {
                if (vsServiceProvider == null) 
                    throw new ArgumentNullException("vsServiceProvider");

                VsServiceProvider = vsServiceProvider;
                myFRegisterRervice = RegisterService;
            }

            /// <summary>
            /// Only starts a chain: nothing is registered until As is called on the returned proxy.
            /// </summary>
            [Pure]
            public QueryServiceProxy QueryService<TService>()
            {
                return new QueryServiceProxy(typeof(TService), myFRegisterRervice);
            }

            /// <summary>
            /// Registers a factory that queries the provider with the service type's GUID and the
            /// interface type's GUID. The factory throws if the result is not an instance of the
            /// managed interface. Returns null when registration fails.
            /// </summary>
            [CanBeNull]
            private DeferredComponentDescriptorWithLazyFlag RegisterService([NotNull] Type typeServiceGuid, [NotNull] Type typeInterface)
            {
                if (typeServiceGuid == null) 
                    throw new ArgumentNullException("typeServiceGuid");
                if (typeInterface == null) 
                    throw new ArgumentNullException("typeInterface");

                return RegisterCore(typeInterface, () =>
                                                   {
                                                       Dispatcher.AssertAccess();

                                                       object result = null;
                                                       result = IServiceProviderEx.GetService(VsServiceProvider, typeServiceGuid.GUID, typeInterface.GUID);
                                                       // A null result also fails this check, so a missing
                                                       // service surfaces as this exception rather than as
                                                       // a null component.
                                                       if (!(typeInterface.IsInstanceOfType(result)))
                                                       {
                                                           var e = new InvalidOperationException(string.Format("Visual Studio has been successfully queried for the {0} service queried for the {1} interface, but it could not be converted to the managed interface {1}.", typeServiceGuid.Name, typeInterface.Name));
                                                           throw e;
                                                       }
                                                       return result;
                                                   });
            }

            /// <summary>
            /// A request such as Lazy&lt;Help2&gt; is handled by the lazy path, which finds the
            /// Help2 entry and wraps it in a lazy descriptor; other types fall through to the
            /// direct lookup. Both return null for types the map does not hold.
            /// </summary>
            [CanBeNull, Pure]
            public IObjectDescriptor Resolve([NotNull] Type typeInterface)
            {
                return ResolveLazy(typeInterface) ?? ResolveRegular(typeInterface, false);
            }

            [Pure, CanBeNull]
            private IObjectDescriptor ResolveLazy([NotNull] Type typeInterface)
            {
                if (typeInterface == null) throw new ArgumentNullException("typeInterface");

                var typeInterfaceUnderLazy = ComponentContainer.LazyDescriptor.TryExtractTypeUnderLazy(typeInterface);
                if (typeInterfaceUnderLazy == null) return null;

                var descriptorUnderLazy = ResolveRegular(typeInterfaceUnderLazy, true);
                return descriptorUnderLazy != null ? ComponentContainer.LazyDescriptor.Create(typeInterfaceUnderLazy, descriptorUnderLazy) : null;
            }

            [CanBeNull, Pure]
            private IObjectDescriptor ResolveRegular([NotNull] Type typeInterface, bool isUnderLazy)
            {
                if (typeInterface == null) throw new ArgumentNullException("typeInterface");

                // This single-argument TryGetValue is an extension that returns null for a missing
                // key, so unknown types exit before the dispatcher check.
                var descriptor = myMapDescriptors.TryGetValue(typeInterface);
                if (descriptor == null) return null;

                Dispatcher.AssertAccess();

                return descriptor;
            }

            /// <summary>
            /// Collects the descriptors registered for one service type, so LazyOnly marks all of
            /// them whether it is called before or after the As calls.
            /// </summary>
            public class QueryServiceProxy
            {
                private readonly Type myTypeServiceGuid;
                private readonly Func<Type, Type, DeferredComponentDescriptorWithLazyFlag> myFRegisterRervice;
                private readonly List<DeferredComponentDescriptorWithLazyFlag> myRegisteredDescriptors = new List<DeferredComponentDescriptorWithLazyFlag>();
                private bool myIsLazyOnly;

                public QueryServiceProxy(Type typeServiceGuid, Func<Type, Type, DeferredComponentDescriptorWithLazyFlag> FRegisterRervice)
                {
                    myTypeServiceGuid = typeServiceGuid;
                    myFRegisterRervice = FRegisterRervice;
                }

                [NotNull]
                public QueryServiceProxy As<TInterface>()
                {
                    // A null descriptor means registration failed and was logged; it is skipped so
                    // the chain continues with the next interface.
                    var descriptor = myFRegisterRervice(myTypeServiceGuid, typeof (TInterface));
                    if (descriptor != null)
                    {
                        if (myIsLazyOnly)
                            descriptor.IsLazyOnly = true;
                        myRegisteredDescriptors.Add(descriptor);
                    }
                    return this;
                }

                [NotNull]
                public QueryServiceProxy LazyOnly()
                {
                    // Keeping the flag makes later As calls on this proxy lazy-only as well.
                    myIsLazyOnly = true;
                    foreach (var r in myRegisteredDescriptors.WhereNotNull())
                        r.IsLazyOnly = true;
                    return this;
                }
            }

            /// <summary>
            /// LazyOnly sets the descriptor's IsLazyOnly flag; LazyOrNot leaves it unset.
            /// </summary>
            public enum LazyOptions
            {
                LazyOrNot,
                LazyOnly
            }

            /// <summary>
            /// Registers an entry whose factory throws an InvalidOperationException naming the
            /// interface whenever it is invoked. A non-empty comment is appended after the standard
            /// text with a trailing space; null or empty adds nothing. Returns the map for
            /// chaining.
            /// </summary>
            [NotNull]
            public VsServiceMap Ban<TInterface>(string comment = null)
            {
                RegisterCore<TInterface>(() =>
                    {
                        var e = new InvalidOperationException(string.Format("A safety wrapper exists for the {0} Visual Studio interface. You shouldn't be using the raw interface directly.{1}", typeof (TInterface).Name, StringUtil.IsEmpty(comment) ? "" : comment+" "));
                        throw e;
                    });
                return this;
            }

            /// <param name="lazyoptions">
            /// Whether the interface is marked as one that may only be requested lazily.
            /// </param>
            [NotNull]
            public VsServiceMap Wrapper<TInterface>([NotNull] Func<TInterface> FCreateInstance, LazyOptions lazyoptions = LazyOptions.LazyOrNot)
            {
                if (FCreateInstance == null) throw new ArgumentNullException("FCreateInstance");

                // The entry is keyed by TInterface, which callers usually leave to inference from
                // the lambda's return type. The factory asserts dispatcher access before calling
                // FCreateInstance.
                var descriptor = RegisterCore<TInterface>(() =>
                                      {
                                          Dispatcher.AssertAccess();
                                          TInterface result = default(TInterface);
                                          result = FCreateInstance();
                                          return result;
                                      });

                // A failed registration returns null; the lazy option is then dropped and the map
                // is still returned for chaining.
                if (lazyoptions==LazyOptions.LazyOnly && descriptor != null)
                    descriptor.IsLazyOnly = true;

                return this;
            }

            [CanBeNull]
            private DeferredComponentDescriptorWithLazyFlag RegisterCore<TInterface>([NotNull] Func<object> FCreateInstance)
            {
                return RegisterCore(typeof (TInterface), FCreateInstance);
            }

            /// <summary>
            /// Builds a deferred descriptor for the single interface type and resolves it, and only
            /// then adds it to the map, so an entry whose resolution throws is never stored. Past
            /// the null checks, any exception is wrapped with the interface name, logged and turned
            /// into a null return. This includes the duplicate-key ArgumentException from
            /// Dictionary.Add.
            /// </summary>
            [CanBeNull]
            private DeferredComponentDescriptorWithLazyFlag RegisterCore([NotNull] Type typeInterface, [NotNull] Func<object> FCreateInstance)
            {
                if (FCreateInstance == null) throw new ArgumentNullException("FCreateInstance");
                if (typeInterface == null) throw new ArgumentNullException("typeInterface");

                try
                {
                    var descriptorWithGuid = new DeferredComponentDescriptorWithLazyFlag(new[] { typeInterface }, FCreateInstance);
                    ((IComponentDescriptor) descriptorWithGuid).Resolve();
                    myMapDescriptors.Add(typeInterface, descriptorWithGuid);
                    return descriptorWithGuid;
                }
                catch (Exception execpt)
                {
                    var newExcept = new InvalidOperationException(string.Format("Could not create and resolve component descriptor for Visual Studio interface {0}.", typeInterface.Name), execpt);
                    Logger.LogException(newExcept);
                    return null;
                }
            }

            /// <summary>
            /// A deferred descriptor plus a mutable IsLazyOnly flag, which the proxies and Wrapper
            /// set after creation.
            /// </summary>
            public class DeferredComponentDescriptorWithLazyFlag : DeferredComponentDescriptor
            {
                public bool IsLazyOnly;

                public DeferredComponentDescriptorWithLazyFlag([NotNull] ICollection<Type> interfaces, [NotNull] Func<object> FGetInstance) : base(interfaces, FGetInstance)
                {
                }
            }
		}
	}

    /// <summary>
    /// Explicit holder for the shell provider, registered as a wrapper so the provider can still be
    /// requested under this type while IServiceProvider itself is banned.
    /// </summary>
    public class RawVsServiceProvider
    {
        [NotNull]
        public readonly IServiceProvider Value;

        public RawVsServiceProvider([NotNull] IServiceProvider value)
        {
            if (value == null) throw new ArgumentNullException("value");
            Value = value;
        }
    }

    /// <summary>
    /// Marks a part class, which must implement IExposeVsServices, for discovery by
    /// DiscoverInterfaceWrappersInCatalog; one per class and not inherited by subclasses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    [JetBrains.Annotations.MeansImplicitUse, JetBrains.Annotations.BaseTypeRequired(typeof(IExposeVsServices))]
    public class WrapVsInterfacesAttribute : PartAttribute
    {
    }
}
