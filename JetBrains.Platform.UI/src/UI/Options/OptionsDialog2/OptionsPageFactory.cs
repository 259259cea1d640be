/*
 * Builds an options page object for the options dialog from its descriptor and checks that the
 * result implements IOptionsPage. CreateOptionsPage validates its arguments and gathers a fixed
 * array of extra objects through GetInjections. It then hands that array, the page type and the
 * parent container to FactoryComponentContainer.CreateInstance. The extra objects are the caller's
 * settings smart context, a dummy window frame, two instances of a nested class whose every member
 * throws NotImplementedException, and two settings stores built with no mount points. Every store
 * and dispatcher created here is tied to the lifetime passed in.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.UI.Options.OptionsDialog2
{
    public static class OptionsPageFactory
    {
        /// <summary>
        /// Returns the created page, or throws InvalidOperationException when the object built for
        /// pagedescriptor.PageType is not an IOptionsPage, so a caller never receives a page of the
        /// wrong kind.
        /// </summary>
        [NotNull]
        public static IOptionsPage CreateOptionsPage([NotNull] Lifetime lifetime,
                                                     [NotNull] OptionsPageDescriptor pagedescriptor,
                                                     [NotNull] IComponentContainer containerParent, [NotNull] OptionsSettingsSmartContext injectSettingsStoreSmartContext)
        {
            // All four arguments are required; a null one fails before any injection object or
            // store is built.
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (pagedescriptor == null) throw new ArgumentNullException("pagedescriptor");
            if (containerParent == null) throw new ArgumentNullException("containerParent");
            if (injectSettingsStoreSmartContext == null) throw new ArgumentNullException("injectSettingsStoreSmartContext");

            // The injections are built fresh on every call, so each page gets its own dummy frame
            // and its own pair of settings stores bound to lifetime.
            object[] injections = GetInjections(lifetime, injectSettingsStoreSmartContext);
            // PageType comes from the descriptor and the result is typed as object, so the
            // interface check below is the only guarantee callers get about its kind.
            object pageobject = FactoryComponentContainer.CreateInstance(lifetime, pagedescriptor.PageType, containerParent, injections);
            var reallyCreatedPage = pageobject as IOptionsPage;
            if (reallyCreatedPage == null)
            {
                // The placeholders are numbered out of argument order: {1} takes the created
                // object's type name and {0} the interface name, giving for a type MyPage the text
                // "The options page MyPage does not implement the IOptionsPage interface."
                var s =
                    new InvalidOperationException(string.Format("The options page {1} does not implement the {0} interface.",
                        typeof(IOptionsPage).Name, pageobject.GetType().Name));
                throw s;
            }
            return reallyCreatedPage;
        }

        /// <summary>
        /// Collects the injections in a fixed order, the two useful objects first and the
        /// placeholder ones after. The schema for the placeholder stores is taken from the smart
        /// context, so they share the schema of the caller's settings.
        /// </summary>
        private static object[] GetInjections(Lifetime lifetime, OptionsSettingsSmartContext injectSettingsStoreSmartContext)
        {
            var injections = new List<object>();

            GetInjections_Useful(injections, injectSettingsStoreSmartContext);
            GetInjections_DummyToPreventImporting(lifetime, injections, injectSettingsStoreSmartContext.Schema);

            return injections.ToArray();
        }

        /// <summary>
        /// Adds the objects a page is expected to use: the caller's settings smart context and a
        /// new dummy window frame from WindowFrame.CreateDummyFrame.
        /// </summary>
        private static void GetInjections_Useful(List<object> injections, OptionsSettingsSmartContext injectSettingsStoreSmartContext)
        {
            injections.Add(injectSettingsStoreSmartContext);
            injections.Add(WindowFrame.CreateDummyFrame());
        }

        /// <summary>
        /// Adds placeholder objects of settings interface types; each type is added twice, as two
        /// separate instances, and neither store has any mount point to read settings from.
        /// </summary>
        private static void GetInjections_DummyToPreventImporting(Lifetime lifetime, List<object> injections, ISettingsSchema schema)
        {
            // Two distinct instances of the same throwing class; any member call on either raises
            // NotImplementedException.
            injections.Add(new PreventImportingInterfaces());
            injections.Add(new PreventImportingInterfaces());

            // One logger wrapper around Logger.Interface is shared by both stores and by both
            // change dispatchers below.
            var logger = new WrapLoggerForSettings(Logger.Interface);
            // A settings store over SettingsStorageMountPoints.Empty, with a data-context set
            // whose FindDataRules start from an empty collection, null as its fourth argument, and
            // its own change dispatcher, all created on lifetime.
            injections.Add(new SettingsStore(
                               lifetime, schema, SettingsStorageMountPoints.Empty,
                               new DataContexts(
                                   lifetime,
                                   new FindDataRules(
                                       lifetime, new ViewableCollection<IFindDataRules>(lifetime))), null, logger,
                               new SettingsChangeDispatch(lifetime, logger, true)));

            // A second store built the same way but as a separate instance; the two share only the
            // schema, the logger and the lifetime.
            injections.Add(new SettingsStore(
                               lifetime, schema, SettingsStorageMountPoints.Empty,
                               new DataContexts(
                                   lifetime,
                                   new FindDataRules(
                                       lifetime, new ViewableCollection<IFindDataRules>(lifetime))), null, logger,
                               new SettingsChangeDispatch(lifetime, logger, true)));
        }

        /// <summary>
        /// Implements ISettingsStoreInTransaction and IContextBoundSettingsStore, along with the
        /// ISettingsStore and ISettingsChangedEventSource members they bring, almost all
        /// explicitly. Every member throws NotImplementedException, so an instance can be handed
        /// out under any of these interfaces but fails on first use.
        /// </summary>
        class PreventImportingInterfaces : ISettingsStoreInTransaction, IContextBoundSettingsStore
        {
            ISettingsSchema ISettingsStore.Schema
            {
                get { throw new NotImplementedException(); }
            }

            DataContexts ISettingsStore.DataContexts
            {
                get { throw new NotImplementedException(); }
            }

            IContextBoundSettingsStore ISettingsStore.BindToContext(IDataContext context)
            {
                throw new NotImplementedException();
            }

            IContextBoundSettingsStore ISettingsStore.BindToContexts(IDataContext contextNarrow, IDataContext contextWide)
            {
                throw new NotImplementedException();
            }

            ISettingsStoreInTransaction ISettingsStore.CreateNestedTransaction(
                   Lifetime lifetime, string name)
            {
                throw new NotImplementedException();
            }

            IEnumerable<ISettingsStorageMountPoint> ISettingsStore.GetOrderedMountPointsInContext(IDataContext context)
            {
                throw new NotImplementedException();
            }

            void ISettingsStoreInTransaction.CommitTransaction()
            {
                throw new NotImplementedException();
            }

            void ISettingsStoreInTransaction.RevertTransaction()
            {
                throw new NotImplementedException();
            }

            object IContextBoundSettingsStore.GetValue(
                SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// The one member declared public rather than as an explicit interface member; its
            /// getter and setter throw like the rest.
            /// </summary>
            public bool IsIgnoringReadonlyFlag
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            void IContextBoundSettingsStore.SetValue(
                SettingsScalarEntry entry, object value, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            void IContextBoundSettingsStore.ResetValue(
                SettingsScalarEntry entry, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            object IContextBoundSettingsStore.GetIndexedValue(SettingsIndexedEntry entry, object entryIndex,
                                                              IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            void IContextBoundSettingsStore.SetIndexedValue(SettingsIndexedEntry entry, object entryIndex,
                                                            IDictionary<SettingsKey, object> keyIndices, object value)
            {
                throw new NotImplementedException();
            }

            void IContextBoundSettingsStore.RemoveIndexedValue(SettingsIndexedEntry entry, object entryIndex,
                                                               IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            void IContextBoundSettingsStore.CreateIndexedKey(SettingsIndexedKey key,
                                                             IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            void IContextBoundSettingsStore.DeleteIndexedKey(SettingsIndexedKey key,
                                                             IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            bool IContextBoundSettingsStore.IsIndexedKeyDefined(
                SettingsKey key, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            IEnumerable<ISettingsStorageMountPoint> IContextBoundSettingsStore.InvolvedMountPoints
            {
                get { throw new NotImplementedException(); }
            }

            ISettingsSchema IContextBoundSettingsStore.Schema
            {
                get { throw new NotImplementedException(); }
            }

            IContextBoundSettingsStoreLive ISettingsStore.BindToContextLive(Lifetime lifetime, ContextRange contextrange, BindToContextFlags flags)
            {
                throw new NotImplementedException();
            }

            IContextBoundSettingsStore ISettingsStore.BindToContextTransient(ContextRange contextrange, BindToContextFlags flags)
            {
                throw new NotImplementedException();
            }

            ISettingsStore IContextBoundSettingsStore.SettingsStore
            {
                get { throw new NotImplementedException(); }
            }

            SettingsStorageMountPoints ISettingsStore.MountPoints
            {
                get { throw new NotImplementedException(); }
            }

            ISignal<SettingsStoreChangeArgs> ISettingsChangedEventSource.Changed
            {
                get { throw new NotImplementedException(); }
            }

            ISettingsStorageTransactionContext ISettingsStore.MountingPointsTransaction
            {
                get { throw new NotImplementedException(); }
            }

            SettingsStoreChangeArgs IContextBoundSettingsStore.GetSnapshot(SettingsKey keyRoot, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            IDictionary<object, object> IContextBoundSettingsStore.EnumIndexedValues(SettingsIndexedEntry entry, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            IEnumerable<object> IContextBoundSettingsStore.EnumIndexedKey(SettingsIndexedKey key, IDictionary<SettingsKey, object> parentKeyIndices)
            {
                throw new NotImplementedException();
            }

            object[] IContextBoundSettingsStore.GetValues(IList<SettingsScalarEntry> entries, IDictionary<SettingsKey, object> keyIndices)
            {
                throw new NotImplementedException();
            }

            IContextBoundSettingsStore ISettingsStore.BindToMountPoints(IEnumerable<ISettingsStorageMountPoint> mounts, ISettingsStorageMountPoint mountLastInWideContext, BindToContextFlags flags)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// The live overload of BindToMountPoints, taking a lifetime, a list-event source of
            /// mounts and a property for the last wide-context mount, throws as well.
            /// </summary>
            IContextBoundSettingsStoreLive ISettingsStore.BindToMountPoints(JetBrains.DataFlow.Lifetime lifetime, IListEvents<ISettingsStorageMountPoint> mounts, IProperty<ISettingsStorageMountPoint> mountLastInWideContext, BindToContextFlags flags)
            {
                throw new NotImplementedException();
            }
        }
    }
}
