/*
 * Checks an NSHA model for edges that carry a given kind of expression and reports each one as an
 * error. The abstract base walks every edge of every location of every automaton in the network's
 * composition and applies a selector given by the subclass; any edge for which the selector
 * returns an expression makes the check fail. The two sealed subclasses only supply an id, a
 * display name, a noun for the messages and the selector, one for rates and one for deadlines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Automaton {
	/// <summary>
	/// The base of restrictions that no edge has some expression: each one found is reported as an error at its location.
	/// </summary>
	public abstract class EdgeExpressionRestriction : IModelRestriction {
		private readonly Guid id;
		private readonly string name, what;
		/// <summary>
		/// Picks from an edge the expression that must not be there; a null result means the edge
		/// passes.
		/// </summary>
		private readonly Func<Edge, Expression> select;

		protected EdgeExpressionRestriction(Guid id, string name, string what, Func<Edge, Expression> select) {
			this.id = id;
			this.name = name;
			this.what = what;
			this.select = select;
		}

		public Guid Id { get { return id; } }
		public string Name { get { return name; } }

		public IEnumerable<Guid> ModellingFormalisms {
			get { yield return AutomatonComponents.NSHAModellingFormalism; }
		}

		public bool? Check(IModel model, OperationState operationState, IErrorHandler errors) {
			if (model == null) throw new ArgumentNullException("model");
			if (errors == null) throw new ArgumentNullException("errors");
			NSHAModel nsha = model as NSHAModel;
			if (nsha == null) throw new ArgumentException("The model is not an NSHAModel.", "model");
			// The noun is pluralised here, so "rate" gives the status "Checking for rates...".
			operationState.Status = "Checking for " + what + "s...";
			// The loop does not stop at the first offending edge, so every edge that breaks the
			// restriction gets its own error while the result stays false.
			bool result = true;
			foreach (Edge edge in nsha.AutomataNetwork.AutomataComposition.Elements.SelectMany(a => a.Locations).SelectMany(l => l.Edges)) {
				Expression e = select(edge);
				if (e == null)
					continue;
				// The error points to the expression's own location when it has one and falls back
				// to the edge's location; the restriction id is passed as the error's source.
				errors.Add(new Error(String.Empty, String.Format("Unsupported {0} '{1}'", what, e.Format()), Severity.Error, e.Location ?? edge.Location, id));
				result = false;
			}
			operationState.Progress = 1;
			operationState.MarkCompleted();
			return result;
		}
	}

	/// <summary>No edge has a rate.</summary>
	[Export(typeof(IComponent))]
	public sealed class NoRatesRestriction : EdgeExpressionRestriction {
		public NoRatesRestriction()
			: base(AutomatonComponents.NoRatesRestriction, "No rates", "rate", e => e.Rate) {
		}
	}

	/// <summary>No edge keeps a deadline (see <see cref="DeadlinesToInvariantsConversion"/>).</summary>
	[Export(typeof(IComponent))]
	public sealed class NoDeadlinesRestriction : EdgeExpressionRestriction {
		public NoDeadlinesRestriction()
			: base(AutomatonComponents.NoDeadlinesRestriction, "No deadlines", "deadline", e => e.Deadline) {
		}
	}
}
