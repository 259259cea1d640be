/*
 * Caches one options page view per page descriptor, creating each view on first request through a
 * factory function that is resolved once in the constructor. The constructor and GetPageView both
 * assert that they run on the guarded thread, and the cache is emptied when the given lifetime
 * terminates. Views and Contains read the same dictionary, so they see only pages that GetPageView
 * has already created.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.Options
{
  /// <summary>
  /// Just a thin wrapper around dictionary, do not make it public.
  /// </summary>
  class OptionPageViewStore
  {
    /// <summary>
    /// Instances table to map descriptors to page.
    /// </summary>
    readonly Dictionary<OptionsPageDescriptor, IOptionsPage> myMapDescriptorToPageView = new Dictionary<OptionsPageDescriptor, IOptionsPage>();
    readonly IThreading myThreading;
    /// <summary>
    /// Resolved once at construction; takes a page type and returns an object that GetPageView
    /// casts to IOptionsPage.
    /// </summary>
    readonly Func<Type, object> myPageViewFactoryFunction;

    public OptionPageViewStore([NotNull] Lifetime lifetime, [NotNull] IOptionsDialog owner, 
      [NotNull] OptionsPageViewFactoryManager optionsPageViewFactoryManager, DataContexts datacontexts, 
      [NotNull] IThreading threading, [NotNull] IEnumerable<object> injections)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (owner == null) throw new ArgumentNullException("owner");
      if (optionsPageViewFactoryManager == null) throw new ArgumentNullException("optionsPageViewFactoryManager");
      if (threading == null) throw new ArgumentNullException("threading");

      myThreading = threading;
      myThreading.LogAssertGuarded();

      // The data context is created on the active control under the lifetime that Lifetimes.Using
      // passes to the lambda, and the returned factory function is reused by every later
      // GetPageView call.
      myPageViewFactoryFunction = Lifetimes.Using(lifeDC => optionsPageViewFactoryManager.GetFactoryFunction(lifetime, datacontexts.CreateOnActiveControl(lifeDC), injections));
      // Drops all cached views when the lifetime ends, so Views reports an empty collection
      // afterwards.
      lifetime.AddAction(() => myMapDescriptorToPageView.Clear());
    }

    /// <summary>
    /// Returns the dictionary's live value collection, which changes as GetPageView adds views.
    /// </summary>
    public ICollection<IOptionsPage> Views { get { return myMapDescriptorToPageView.Values; } }

    public bool Contains(IOptionsPage page)
    {
      // ContainsValue compares by value and scans every entry.
      return myMapDescriptorToPageView.ContainsValue(page);
    }

    [NotNull, Guard(Rgc.Guarded)]
    public IOptionsPage GetPageView([NotNull] OptionsPageDescriptor descriptor)
    {
      if (descriptor == null) throw new ArgumentNullException("descriptor");

      myThreading.LogAssertGuarded();

      IOptionsPage result;
      if (myMapDescriptorToPageView.TryGetValue(descriptor, out result)) return result;

      // If this factory call reaches GetPageView for the same descriptor again, the second lookup
      // below returns the view stored by that inner call and discards this one, so Add never meets
      // a duplicate key.
      var newPageView = (IOptionsPage)myPageViewFactoryFunction(descriptor.PageType);

      // double check for excessive factory calls
      if (myMapDescriptorToPageView.TryGetValue(descriptor, out result)) return result;

      myMapDescriptorToPageView.Add(descriptor, newPageView);
      return newPageView;
    }
  }
}
