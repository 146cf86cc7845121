/*
 * Array-backed binary heap ordered by an IComparer<T>, with Comparer<T>.Default used when none is
 * given. Push stores the item at index Count and shifts it up. Pop takes index 0, moves the last
 * item there and shifts it down, so Top and Pop return the item the comparer ranks highest.
 */
using System.Collections.Generic;
using System.Linq;

namespace Gallerel.Utilities.Collections
{
	internal class PriorityQueue<T>
	{
		private readonly IComparer<T>				_comparer;
		private T[]									_heap;

		public int									Count					{ get; private set; }

		public PriorityQueue() : this(null)
		{
		}

		public PriorityQueue(int capacity) : this(capacity, null)
		{
		}

		public PriorityQueue(IComparer<T> comparer) : this(16, comparer)
		{
		}

		public PriorityQueue(int capacity, IComparer<T> comparer)
		{
			_comparer = (comparer ?? Comparer<T>.Default);
			_heap = new T[capacity];
		}

		public void Push(T v)
		{
			if (Count >= _heap.Length)
			{
				// Doubles the array when it is full, and Max handles a zero capacity. For example,
				// a queue built with capacity 0 grows to 1, then 2, then 4.
				System.Array.Resize(ref _heap, System.Math.Max(Count * 2, 1));
			}
			_heap[Count] = v;
			ShiftUp(Count++);
		}

		public T Pop()
		{
			T result = Top();
			if (Count > 1)
			{
				_heap[0] = _heap[--Count];
				if (Count > 0)
				{
					ShiftDown(0);
				}
			}
			else
			{
				// The slot is reset to default so the array stops holding the popped item.
				--Count;
				_heap[0] = default(T);
			}
			return result;
		}

		public T Top()
		{
			if (Count > 0)
			{
				return _heap[0];
			}
			// Both Top and Pop on an empty queue end here.
			throw new System.InvalidOperationException("Empty");
		}

		public void Clear()
		{
			if (Count > 0)
			{
				// The whole array is cleared, not just the Count occupied slots.
				System.Array.Clear(_heap, 0, _heap.Length);
				Count = 0;
			}
		}

		private void ShiftUp(int n)
		{
			T v = _heap[n];
			// An item moves up while the comparer ranks it above the parent slot n / 2, so ties
			// keep the earlier item nearer the top.
			for (int n2 = n / 2; n > 0 && _comparer.Compare(v, _heap[n2]) > 0; n = n2, n2 /= 2)
			{
				_heap[n] = _heap[n2];
			}
			_heap[n] = v;
		}

		private void ShiftDown(int n)
		{
			T v = _heap[n];
			for (int n2 = n * 2; n2 < Count; n2 *= 2)
			{
				if (n2 + 1 < Count && _comparer.Compare(_heap[n2 + 1], _heap[n2]) > 0)
				{
					++n2;
				}
				if (_comparer.Compare(v, _heap[n2]) >= 0)
				{
					break;
				}
				_heap[n] = _heap[n2];
				n = n2;
			}
			_heap[n] = v;
		}

		internal bool Contains(T item, IEqualityComparer<T> comparer)
		{
			// Searches only the occupied slots of the backing array.
			return _heap.Take(Count).Contains(item, comparer);
		}
	}
}
