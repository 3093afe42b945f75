/*
 * Keeps a one-to-one pairing between left values of type T and right values of type U that can be
 * queried from either side. Each pair is stored once as a tuple, and that tuple is referenced from
 * a forward dictionary keyed by left values, a backward dictionary keyed by right values and a set
 * of all pairs. Every mutating method updates all three together so they stay in step. Add refuses
 * a left or right value already in use. Overloads that take the right value first swap their
 * arguments and reuse the left-first logic.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Modest.Executables.Mctau
{
    public class Relation<T, U>
    {
        /// <summary>
        /// Each entry holds the same tuple object that backward and pairs hold, so removal from one
        /// side can find the partner value.
        /// </summary>
        private Dictionary<T, Tuple<T, U>> forward;
        private Dictionary<U, Tuple<T, U>> backward;
        /// <summary>
        /// Count and Pairs read from this set rather than from either dictionary.
        /// </summary>
        private HashSet<Tuple<T, U>> pairs;

        public Relation()
        {
            forward = new Dictionary<T, Tuple<T, U>>();
            backward = new Dictionary<U, Tuple<T, U>>();
            pairs = new HashSet<Tuple<T, U>>();
        }

        /// <summary>
        /// Only left values use the custom equality; right values and the tuple set use default
        /// equality.
        /// </summary>
        public Relation(IEqualityComparer<T> tEquality)
        {
            forward = new Dictionary<T, Tuple<T, U>>(tEquality);
            backward = new Dictionary<U, Tuple<T, U>>();
            pairs = new HashSet<Tuple<T, U>>();
        }

        public Relation(IEqualityComparer<U> uEquality)
        {
            forward = new Dictionary<T, Tuple<T, U>>();
            backward = new Dictionary<U, Tuple<T, U>>(uEquality);
            pairs = new HashSet<Tuple<T, U>>();
        }

        public Relation(IEqualityComparer<T> tEquality, IEqualityComparer<U> uEquality)
        {
            forward = new Dictionary<T, Tuple<T, U>>(tEquality);
            backward = new Dictionary<U, Tuple<T, U>>(uEquality);
            pairs = new HashSet<Tuple<T, U>>();
        }

        /// <summary>
        /// Returns the dictionary's own key collection, so it reflects later changes and should not
        /// be enumerated while the relation is being modified.
        /// </summary>
        public IEnumerable<T> LeftValues
        {
            get
            {
                return forward.Keys;
            }
        }

        public IEnumerable<U> RightValues
        {
            get
            {
                return backward.Keys;
            }
        }

        /// <summary>
        /// The projection is lazy and is rebuilt each time the sequence is enumerated.
        /// </summary>
        public IEnumerable<KeyValuePair<T, U>> Pairs
        {
            get
            {
                return pairs.Select(t => new KeyValuePair<T, U>(t.Item1, t.Item2));
            }
        }

        public IEqualityComparer<T> LeftEquality
        {
            get { return forward.Comparer; }
        }

        public IEqualityComparer<U> RightEquality
        {
            get { return backward.Comparer; }
        }

        /// <summary>
        /// Both sides are checked before anything is written, so a rejected pair leaves all three
        /// collections unchanged; with (1, "a") stored, Add(1, "b") throws for key and Add(2, "a")
        /// throws for value.
        /// </summary>
        public void Add(T key, U value)
        {
            if (forward.ContainsKey(key))
                throw new ArgumentException("key");
            if (backward.ContainsKey(value))
                throw new ArgumentException("value");

            Tuple<T, U> tuple = Tuple.Create(key, value);
            pairs.Add(tuple);
            forward.Add(key, tuple);
            backward.Add(value, tuple);
        }

        /// <summary>
        /// Lets the right value be given first by swapping the arguments.
        /// </summary>
        public void Add(U key, T value)
        {
            Add(value, key);
        }

        public bool ContainsKey(T key)
        {
            return forward.ContainsKey(key);
        }

        public bool ContainsKey(U key)
        {
            return backward.ContainsKey(key);
        }

        /// <summary>
        /// The stored tuple supplies the partner right value, so both dictionary entries and the
        /// set entry go together; returns false with no change when the left value is absent.
        /// </summary>
        public bool Remove(T key)
        {
            if (!forward.ContainsKey(key))
                return false;

            Tuple<T, U> tuple = forward[key];
            pairs.Remove(tuple);
            forward.Remove(key);
            backward.Remove(tuple.Item2);
            return true;
        }

        public bool Remove(U key)
        {
            if (!backward.ContainsKey(key))
                return false;

            Tuple<T, U> tuple = backward[key];
            pairs.Remove(tuple);
            forward.Remove(tuple.Item1);
            backward.Remove(key);
            return true;
        }

        /// <summary>
        /// An absent key yields false and default(U).
        /// </summary>
        public bool TryGetValue(T key, out U value)
        {
            if (forward.ContainsKey(key))
            {
                value = forward[key].Item2;
                return true;
            }

            value = default(U);
            return false;
        }

        public bool TryGetValue(U key, out T value)
        {
            if (backward.ContainsKey(key))
            {
                value = backward[key].Item1;
                return true;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// The getter throws, as a dictionary indexer does, when the left value is absent.
        /// </summary>
        public U this[T key]
        {
            get
            {
                return forward[key].Item2;
            }
            // Any existing pair for this left value is removed before adding, so with (1, "a")
            // stored, this[1] = "b" leaves (1, "b"); the new right value must not already be
            // paired with another left value, or Add throws.
            set
            {
                if (forward.ContainsKey(key))
                    Remove(key);

                Add(key, value);
            }
        }

        public T this[U key]
        {
            get
            {
                return backward[key].Item1;
            }
            set
            {
                if (backward.ContainsKey(key))
                    Remove(key);

                Add(key, value);
            }
        }

        public void Add(KeyValuePair<T, U> item)
        {
            Add(item.Key, item.Value);
        }

        public void Add(KeyValuePair<U, T> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            forward.Clear();
            backward.Clear();
            pairs.Clear();
        }

        /// <summary>
        /// True only when the left value is present and its partner equals the given right value
        /// under the relation's right-side comparer.
        /// </summary>
        public bool Contains(KeyValuePair<T, U> item)
        {
            U value;
            return TryGetValue(item.Key, out value) && backward.Comparer.Equals(item.Value, value);
        }

        public bool Contains(KeyValuePair<U, T> item)
        {
            T value;
            return TryGetValue(item.Key, out value) && forward.Comparer.Equals(item.Value, value);
        }

        /// <summary>
        /// Each pair counts once, since each pair occupies one tuple in the set.
        /// </summary>
        public int Count
        {
            get { return pairs.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
    }

}
