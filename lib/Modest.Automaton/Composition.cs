using System;
using System.Collections.Generic;
using System.Linq;

namespace Modest.Automaton {
	/// <summary>
	/// A composition of elements (automata) that synchronise on labels. <see cref="Elements"/> lists the leaves
	/// from left to right, in the same order on every call.
	/// </summary>
	public abstract class Composition<TElement, TLabel> {
		public abstract IEnumerable<TElement> Elements { get; }
	}

	/// <summary>A single element.</summary>
	public sealed class LeafComponent<TElement, TLabel> : Composition<TElement, TLabel> {
		public LeafComponent(TElement element) {
			Element = element;
		}

		public TElement Element { get; private set; }

		public override IEnumerable<TElement> Elements { get { yield return Element; } }
	}

	/// <summary>Two components in parallel, synchronising on their shared labels.</summary>
	public sealed class ParallelComposition<TElement, TLabel> : Composition<TElement, TLabel> {
		public ParallelComposition(Composition<TElement, TLabel> componentOne, Composition<TElement, TLabel> componentTwo) {
			if (componentOne == null) throw new ArgumentNullException("componentOne");
			if (componentTwo == null) throw new ArgumentNullException("componentTwo");
			ComponentOne = componentOne;
			ComponentTwo = componentTwo;
		}

		public Composition<TElement, TLabel> ComponentOne { get; private set; }
		public Composition<TElement, TLabel> ComponentTwo { get; private set; }

		public override IEnumerable<TElement> Elements { get { return ComponentOne.Elements.Concat(ComponentTwo.Elements); } }
	}

	/// <summary>A component whose <see cref="RestrictedLabels"/> are hidden from the outside (<c>restrict</c>).</summary>
	public sealed class Restriction<TElement, TLabel> : Composition<TElement, TLabel> {
		public Restriction(Composition<TElement, TLabel> component, TLabel[] restrictedLabels) {
			if (component == null) throw new ArgumentNullException("component");
			Component = component;
			RestrictedLabels = restrictedLabels ?? new TLabel[0];
		}

		public Composition<TElement, TLabel> Component { get; private set; }
		public TLabel[] RestrictedLabels { get; private set; }

		public override IEnumerable<TElement> Elements { get { return Component.Elements; } }
	}

	/// <summary>A component whose labels are renamed (<c>relabel</c>): each key of <see cref="Renamings"/> becomes its value.</summary>
	public sealed class Renaming<TElement, TLabel> : Composition<TElement, TLabel> {
		public Renaming(Composition<TElement, TLabel> component, IDictionary<TLabel, TLabel> renamings) {
			if (component == null) throw new ArgumentNullException("component");
			Component = component;
			Renamings = renamings ?? new Dictionary<TLabel, TLabel>();
		}

		public Composition<TElement, TLabel> Component { get; private set; }
		public IDictionary<TLabel, TLabel> Renamings { get; private set; }

		public override IEnumerable<TElement> Elements { get { return Component.Elements; } }
	}
}
