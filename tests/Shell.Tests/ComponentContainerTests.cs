/*
 * Checks the order in which a component container creates and disposes components taken from parts
 * catalogues. The container takes only types marked with OrderTestComponentAttribute. Each fact
 * injects a shared Journal, composes, terminates the lifetime and compares the journal's entries
 * with the expected order. The components write to the journal in their constructors or Dispose
 * methods; LateReaderComponent writes only on disposal, and EarlyReaderComponent never writes.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using Xunit;

namespace Shell.Tests
{
  /// <summary>
  /// The container below is parameterised by this attribute, so only classes carrying it become its
  /// parts.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class OrderTestComponentAttribute : PartAttribute
  {
  }

  /// <summary>Records what the components do, in order.</summary>
  public class Journal
  {
    public readonly List<string> Entries = new List<string>();
  }

  [OrderTestComponent]
  public class StorageComponent : IDisposable
  {
    private readonly Journal myJournal;

    public StorageComponent(Journal journal)
    {
      myJournal = journal;
      myJournal.Entries.Add("created storage");
    }

    public void Dispose()
    {
      myJournal.Entries.Add("disposed storage");
    }
  }

  [OrderTestComponent]
  public class IndexComponent : IDisposable
  {
    private readonly Journal myJournal;

    /// <summary>
    /// The storage is not kept; asking for it is what makes the container create StorageComponent
    /// first.
    /// </summary>
    public IndexComponent(Journal journal, StorageComponent storage)
    {
      myJournal = journal;
      myJournal.Entries.Add("created index");
    }

    public void Dispose()
    {
      myJournal.Entries.Add("disposed index");
    }
  }

  [OrderTestComponent]
  public class EarlyReaderComponent
  {
    /// <summary>
    /// Writes nothing and is not IDisposable, so it leaves no journal entry.
    /// </summary>
    public EarlyReaderComponent(IEnumerable<StorageComponent> storages)
    {
    }
  }

  [OrderTestComponent]
  public class LateReaderComponent : IDisposable
  {
    private readonly Journal myJournal;

    public LateReaderComponent(Journal journal, IEnumerable<StorageComponent> storages)
    {
      myJournal = journal;
    }

    public void Dispose()
    {
      myJournal.Entries.Add("disposed late reader");
    }
  }

  public class ComponentContainerTests
  {
    [Fact]
    public void ADependentComponentIsCreatedAfterItsDependencyAndDisposedBeforeIt()
    {
      var journal = new Journal();
      var definition = Lifetimes.Define(EternalLifetime.Instance, "ComponentContainerTests");
      var catalogues = new PartsCatalogueSet(definition.Lifetime);
      // The dependent part is listed first, so the order below comes from the dependency alone.
      catalogues.Add(new TypesPartsCatalogue(typeof(IndexComponent), typeof(StorageComponent)));

      var container = new CatalogueComponentContainer<OrderTestComponentAttribute>(definition.Lifetime, "OrderTest", catalogues);
      // Injected before Compose, so every constructor that asks for a Journal gets this instance.
      container.Inject(journal);
      container.Compose();
      Assert.Equal(new[] {"created storage", "created index"}, journal.Entries);

      // Terminating the lifetime disposes the components in the reverse of their creation order.
      definition.Terminate();
      Assert.Equal(new[] {"created storage", "created index", "disposed index", "disposed storage"}, journal.Entries);
    }

    [Fact]
    public void AComponentAskingForAnEnumerableAskedForBeforeIsDisposedBeforeTheElements()
    {
      var journal = new Journal();
      var definition = Lifetimes.Define(EternalLifetime.Instance, "ComponentContainerTests");
      var catalogues = new PartsCatalogueSet(definition.Lifetime);
      catalogues.Add(new TypesPartsCatalogue(typeof(EarlyReaderComponent)));
      var container = new CatalogueComponentContainer<OrderTestComponentAttribute>(definition.Lifetime, "OrderTest", catalogues);
      container.Inject(journal);
      // Composed while no catalogue holds a StorageComponent yet.
      container.Compose();
      // The early reader asked for the enumerable in the first batch; the late reader, listed first, asks for it again.
      catalogues.Add(new TypesPartsCatalogue(typeof(LateReaderComponent), typeof(StorageComponent)));

      definition.Terminate();
      // "created storage" comes from adding the second catalogue to an already composed container;
      // the late reader records no creation, and it is disposed before the storage.
      Assert.Equal(new[] {"created storage", "disposed late reader", "disposed storage"}, journal.Entries);
    }
  }
}
