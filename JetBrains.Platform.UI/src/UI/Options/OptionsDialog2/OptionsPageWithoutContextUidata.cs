/*
 * Builds a context-free tree of view models that mirrors the options page descriptor tree and
 * exposes each page's name and icon. The factory owns a bidirectional map, so each descriptor gets
 * one view model and a view model can be mapped back to its descriptor. Each view model creates
 * its children lazily through the factory on first access of Children, so the map grows only as
 * the tree is walked.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using static JetBrains.Application.Env.ProductConfigurationsEx;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Lazy;

namespace JetBrains.UI.Options.OptionsDialog2
{
    public class OptionsPageWithoutContextUidata : INotifyPropertyChanged
    {
        private readonly Lazy<List<OptionsPageWithoutContextUidata>> myChildren;

        public OptionsPageWithoutContextUidata(Lifetime lifetime, OptionsPageDescriptor descriptor, OptionsPageWithoutContextUidataFactory factory, InternalMode internalmode)
        {
            // Deferred so construction doesn't recurse through the whole tree at once; child view
            // models come from the factory's map, so a descriptor reached twice yields the same
            // instance.
            myChildren = Lazy.Of(() => descriptor.Children.Select(factory.ModelToViewModel).ToList());
            Name = descriptor.Attribute.Name;
            // The icon is chosen once, at construction, using the internal mode passed in.
            Icon = descriptor.GetIcon(internalmode);
            OptionsAutomation = new ChildrenOnlyOptionsAutomation(lifetime);
        }

        public List<OptionsPageWithoutContextUidata> Children
        {
            [DebuggerStepThrough]
            get { return myChildren.Value; }
        }
        public string Name { get; private set; }
        public override string ToString()
        {
            return Name;
        }

        public IconId Icon { get; private set; }

        [NotNull]
        public ChildrenOnlyOptionsAutomation OptionsAutomation { get; private set; }


        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }
    }

    public class OptionsPageWithoutContextUidataFactory : INotifyPropertyChanged
    {
        private readonly Lifetime myLifetime;
        public readonly IList<OptionsPageWithoutContextUidata> TopLevelViewModels;
        public readonly OptionsPageDescriptor RootModel;
        public readonly OptionsPageWithoutContextUidata RootUidata;
        private readonly InternalMode myInternalMode;

        private readonly
            BidirectionalMap<OptionsPageDescriptor, OptionsPageWithoutContextUidata>
            myMapModelToViewModel = new BidirectionalMap<OptionsPageDescriptor, OptionsPageWithoutContextUidata>();

        public OptionsPageWithoutContextUidataFactory(Lifetime lifetime, OptionPagesTree tree, InternalMode internalMode)
        {
            myLifetime = lifetime;
            myInternalMode = internalMode;
            // Top-level view models are created before the root's; because the map caches them,
            // the root's Children later returns these same instances.
            TopLevelViewModels = tree.RootElement.Children.Select(ModelToViewModel).ToList();
            RootModel = tree.RootElement;
            RootUidata = ModelToViewModel(RootModel);
        }

        public OptionsPageWithoutContextUidata ModelToViewModel(OptionsPageDescriptor model)
        {
            // A null model maps to null rather than throwing, and ViewModelToModel does the same
            // for a null view model.
            if (model == null) return null;
            return myMapModelToViewModel.GetOrCreateRightByLeft(model,
                                                                descriptor => new OptionsPageWithoutContextUidata(
                                                                                  myLifetime, descriptor, this, myInternalMode));
        }

        /// <summary>
        /// Reverse lookup through the same map; only view models produced by this factory's
        /// ModelToViewModel are in it.
        /// </summary>
        public OptionsPageDescriptor ViewModelToModel(OptionsPageWithoutContextUidata viewmodel)
        {
            if (viewmodel == null) return null;
            return myMapModelToViewModel.GetLeftByRight(viewmodel);
        }

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }
    }
}
