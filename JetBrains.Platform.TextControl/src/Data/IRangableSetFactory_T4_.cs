/*
 * Declares contracts for items tied to a document range, and for sets, containers and iterators
 * over them. IRangeable items expose a range, a validity flag and their document. Containers
 * receive a document change notice before and after each edit. They can be iterated from the start
 * or from a given offset. A factory creates empty sets, copies sets and compares two sets.
 */
using System.Collections.Generic;
using JetBrains.DocumentModel;
using JetBrains.Util;

namespace JetBrains.TextControl.Data
{
	public interface IRangableSetFactory<TItem, TSet>
		where TItem : IRangeable
		where TSet : IRangeableSet<TItem>
	{
		TSet CreateEmpty ();

		TSet CreateCopy (TSet set);

		bool Compare (TSet s1, TSet s2);
	}


	public interface IRangeIterator<TItem>
		where TItem : IRangeable
	{
		bool Valid ();

		bool Next ();

		bool Prev ();

		TextRange GetRange ();

		IRangeableSet<TItem> GetRangableSet ();
	}


	public interface IRangeable
	{
		TextRange Range { get; }
		
		bool IsValid { get; }

		IDocument Document { get; }
	}


	public interface IRangeableContainer<TItem> : IEnumerable<TItem>
		where TItem : IRangeable
	{
		void Add (TItem rangeable);

		void Remove (TItem rangeable);

		bool Contains (TItem rangeable);

		void BeforeDocumentChange (DocumentChange args);

		void OnDocumentChange (DocumentChange args);

		IRangeIterator<TItem> Iterate ();

		IRangeIterator<TItem> Iterate (int documentOffset);

		IEnumerable<TItem> GetAllInRange (TextRange range);

		IEnumerable<TItem> GetAllOverRange (TextRange range);

		/// <summary>
		/// Raised for an item that the container drops while it handles a document change.
		/// </summary>
		event System.Action<TItem> RemovedOnDocumentChange;
	}


	public interface IRangeableSet<T> : IEnumerable<T>
		where T : IRangeable
	{
		void Add (T rangeable);

		void Remove (T rangeable);

		bool Contains (T rangeable);

		bool IsEmpty { get; }

		void AddAllValidTo (ICollection<T> target);
	}

}
