/*
 * Pairs an options page descriptor with a settings layer in a view-model that builds the real page
 * only when its view is first shown. The factory class keeps one such object per page and layer
 * pair and publishes each new one through an event collection. The ControlTemplate creates a
 * Border each time it is applied. On the threading queue it then fills that Border with the cached
 * page's control. The page itself comes from OptionsPageFactory, given a smart context that
 * combines the layer's settings context with the supplied store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Avalon;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Threading;

namespace JetBrains.UI.Options.OptionsDialog2
{
    public class OptionsPageInOptionsContextUidata : INotifyPropertyChanged
    {
        readonly Lifetime myLifetime;
        readonly OptionsPageDescriptor OptionsPageModel;
        private readonly UserFriendlySettingsLayer OptionsContextModel;

        private readonly IContextBoundSettingsStoreLive myStoreCleanTransactionForLayer;
        private readonly IComponentContainer myContainerForPageViews;
        private readonly IThreading myThreading;
        public readonly string Title;

        public readonly ControlTemplate PageViewTemplate;

        /// <summary>
        /// Holds the page once created. It stays null until GetOrCreateOptionsPage runs, and the
        /// field itself is set to null when the lifetime ends.
        /// </summary>
        [NotNull]
        public IProperty<IOptionsPage> CreatedOptionsPage;

        public OptionsPageInOptionsContextUidata(
           Lifetime lifetime, OptionsPageDescriptor modelPage, UserFriendlySettingsLayer modelContext,
           IContextBoundSettingsStoreLive storeCleanTransactionForLayer,
           IComponentContainer containerForPageViews, IThreading threading)
        {

            myLifetime = lifetime;
            OptionsPageModel = modelPage;
            OptionsContextModel = modelContext;
            myStoreCleanTransactionForLayer = storeCleanTransactionForLayer;
            myContainerForPageViews = containerForPageViews;
            myThreading = threading;

            CreatedOptionsPage = new Property<IOptionsPage>(lifetime, "CreatedOptionsPage");
            Title = modelPage.Attribute.Name;

            lifetime.AddAction(() => CreatedOptionsPage = null);

            // Each template application opens a new lifetime in this sequence and ends the
            // previous one, so the page control is detached from the older Border before the newer
            // one adopts it; a WPF element can have only one parent.
            var sequenceViewInTemplate = new SequentialLifetimes(lifetime);
            PageViewTemplate =
                new ControlTemplate().SetTemplate(() =>
                {
                    var border = new Border();

                    // The Border is returned empty and filled later through the threading queue,
                    // which is where GetOrCreateOptionsPage's guard check is expected to hold.
                    threading.ExecuteOrQueue(lifetime, "CreatePageViewGuarded",
                              () => sequenceViewInTemplate.Next(
                                  lifeInserted =>
                                  lifeInserted.AddBracket(
                                      () => border.Child = (UIElement)GetOrCreateOptionsPage().Control,
                                      () => border.Child = null)));

                    return border;
                });
        }

        /// <summary>
        /// Returns the cached page or creates it once. The page is bound to this object's lifetime,
        /// not to a template insertion, so it survives removal from one Border and reuse in the
        /// next.
        /// </summary>
        [NotNull]
        IOptionsPage GetOrCreateOptionsPage()
        {
            myThreading.LogAssertGuarded();
            return CreatedOptionsPage.Value
                   ?? (CreatedOptionsPage.Value = OptionsPageFactory.CreateOptionsPage(myLifetime, OptionsPageModel, myContainerForPageViews, new OptionsSettingsSmartContext(OptionsContextModel.SettingsStoreContext, myStoreCleanTransactionForLayer)));
        }

        [CanBeNull]
        public IOptionsPage TryGetOptionsPage()
        {
            return CreatedOptionsPage.Value;
        }

        /// <summary>
        /// Handlers are accepted and dropped; this object never raises PropertyChanged.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }
    }

    public class OptionsPageInOptionsContextUidataFactory : INotifyPropertyChanged
    {
        private readonly Lifetime myLifetime;
        private readonly IComponentContainer myContainerForPageViews;
        private readonly IThreading myThreading;

        [NotNull]
        public readonly CollectionEvents<OptionsPageInOptionsContextUidata> CreatedPageInContextAutomationObjects;

        /// <summary>
        /// Keyed by descriptor and layer; the store passed to GetOrCreate is not part of the key.
        /// </summary>
        private readonly BidirectionalMap<Pair<OptionsPageDescriptor, UserFriendlySettingsLayer>, OptionsPageInOptionsContextUidata>
            mapModelToUidata = new BidirectionalMap<Pair<OptionsPageDescriptor, UserFriendlySettingsLayer>, OptionsPageInOptionsContextUidata>();

        public OptionsPageInOptionsContextUidataFactory([NotNull] Lifetime lifetime, [NotNull] IComponentContainer containerForPageViews, [NotNull] IThreading threading)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (containerForPageViews == null) throw new ArgumentNullException("containerForPageViews");
            if (threading == null) throw new ArgumentNullException("threading");

            myLifetime = lifetime;
            myContainerForPageViews = containerForPageViews;
            myThreading = threading;

            CreatedPageInContextAutomationObjects =
                new CollectionEvents<OptionsPageInOptionsContextUidata>(lifetime, "CreatedPageInContextAutomationObjects",
                                                                        new List<OptionsPageInOptionsContextUidata>(), true);
        }

        /// <summary>
        /// For a pair already in the map the existing object is returned and
        /// storeCleanTransactionForLayer is ignored, so only the first call's store reaches the
        /// page. A new object is added to CreatedPageInContextAutomationObjects as it is created.
        /// </summary>
        [NotNull]
        public OptionsPageInOptionsContextUidata GetOrCreate([NotNull] OptionsPageDescriptor page, [NotNull] UserFriendlySettingsLayer opcontext, IContextBoundSettingsStoreLive storeCleanTransactionForLayer)
        {
            if (page == null) throw new ArgumentNullException("page");
            if (opcontext == null) throw new ArgumentNullException("opcontext");
            return mapModelToUidata.GetOrCreateRightByLeft(
                   Pair.Of(page, opcontext), pair =>
                   {
                       var uidata = new OptionsPageInOptionsContextUidata(myLifetime, pair.First, pair.Second, storeCleanTransactionForLayer, myContainerForPageViews, myThreading);
                       CreatedPageInContextAutomationObjects.Add(uidata);
                       return uidata;
                   });
        }

        /// <summary>
        /// Returns a snapshot array of the map's pairs, so later GetOrCreate calls don't change the
        /// returned list.
        /// </summary>
        [NotNull]
        public IList<KeyValuePair<Pair<OptionsPageDescriptor, UserFriendlySettingsLayer>, OptionsPageInOptionsContextUidata>> EnumCreatedPages()
        {
            return mapModelToUidata.ToArray();
        }

        /// <summary>
        /// As above, subscriptions are accepted and dropped.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }
    }
}
