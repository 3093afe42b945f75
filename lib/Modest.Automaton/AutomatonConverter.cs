using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Expressions;

namespace Modest.Automaton {
	/// <summary>
	/// Rebuilds a network: every automaton gets copies of its locations, whose edges come from
	/// <see cref="TransformEdges"/> (called once per location). Symbols, location numbers, location variables and labels are kept;
	/// destinations are redirected to the copied locations. Every expression passes through <see cref="TransformExpression"/>
	/// and every constant through <see cref="TransformConstant"/>; both keep their input by default.
	/// </summary>
	public abstract class AutomatonConverter {
		/// <summary>Where the conversion is.</summary>
		public sealed class TransformationState {
			internal readonly Dictionary<Location, Location> Copies = new Dictionary<Location, Location>();

			internal TransformationState(AutomataNetwork network) {
				Network = network;
			}

			/// <summary>The network being converted.</summary>
			public AutomataNetwork Network { get; private set; }
			/// <summary>The (original) automaton being converted.</summary>
			public Automaton Automaton { get; internal set; }
			/// <summary>The original location whose edges are converted.</summary>
			public Location Location { get; internal set; }
			/// <summary>The copy of <see cref="Location"/> (its invariant may be changed).</summary>
			public Location NewLocation { get; internal set; }

			/// <summary>The copy of an original location of the current automaton.</summary>
			public Location Map(Location original) {
				Location copy;
				return Copies.TryGetValue(original, out copy) ? copy : original;
			}
		}

		protected AutomataNetwork TransformNetwork(AutomataNetwork network) {
			if (network == null) throw new ArgumentNullException("network");
			var state = new TransformationState(network);
			var automata = new Dictionary<Automaton, Automaton>();
			foreach (Automaton automaton in network.AutomataComposition.Elements)
				automata[automaton] = TransformAutomaton(automaton, state);
			state.Automaton = null;
			state.Location = state.NewLocation = null;
			return new AutomataNetwork(
				network.Constants.Select(c => TransformConstant(c, state)).ToArray(),
				network.GlobalVariables,
				network.InitialValues.Select(e => Transform(e, state)).ToArray(),
				network.GlobalFunctions,
				network.EdgeLabels,
				TransformComposition(network.AutomataComposition, automata),
				network.Properties.Select(p => {
					Expression e = Transform(p.PropertyExpression, state);
					return e == p.PropertyExpression ? p : new Property(p.Name, e, p.Location);
				}).ToArray());
		}

		private Automaton TransformAutomaton(Automaton automaton, TransformationState state) {
			state.Automaton = automaton;
			state.Copies.Clear();
			foreach (Location location in automaton.Locations)
				state.Copies.Add(location, new Location(location.Number, Transform(location.Invariant, state)));
			foreach (Location location in automaton.Locations) {
				state.Location = location;
				state.NewLocation = state.Copies[location];
				state.NewLocation.Edges = TransformEdges(location.Edges, state);
			}
			return new Automaton(automaton.Name, automaton.Locations.Select(state.Map).ToArray(), state.Map(automaton.InitialLocation),
				automaton.LocationVariable, automaton.Alphabet, automaton.Variables,
				automaton.InitialValues.Select(e => Transform(e, state)).ToArray(), automaton.Functions);
		}

		internal static Composition<Automaton, EdgeLabel> TransformComposition(Composition<Automaton, EdgeLabel> c, IDictionary<Automaton, Automaton> automata) {
			var leaf = c as LeafComponent<Automaton, EdgeLabel>;
			if (leaf != null)
				return new LeafComponent<Automaton, EdgeLabel>(automata[leaf.Element]);
			var parallel = c as ParallelComposition<Automaton, EdgeLabel>;
			if (parallel != null)
				return new ParallelComposition<Automaton, EdgeLabel>(TransformComposition(parallel.ComponentOne, automata), TransformComposition(parallel.ComponentTwo, automata));
			var restriction = c as Restriction<Automaton, EdgeLabel>;
			if (restriction != null)
				return new Restriction<Automaton, EdgeLabel>(TransformComposition(restriction.Component, automata), restriction.RestrictedLabels);
			var renaming = c as Renaming<Automaton, EdgeLabel>;
			if (renaming != null)
				return new Renaming<Automaton, EdgeLabel>(TransformComposition(renaming.Component, automata), renaming.Renamings);
			throw new NotSupportedException(c.GetType().Name);
		}

		/// <summary>Returns the edges of the copy of <c>state.Location</c>; the base copies them, redirecting the destinations.</summary>
		protected virtual Edge[] TransformEdges(Edge[] edges, TransformationState state) {
			return edges.Select(e => new Edge(e.Label, e.SyncRole, Transform(e.Guard, state), Transform(e.Deadline, state), Transform(e.Rate, state),
				e.Targets.Select(d => new Destination(Transform(d.Probability, state), d.Assignments.Select(a => TransformAssignment(a, state)).ToArray(), state.Map(d.TargetNode))).ToArray(),
				e.Location)).ToArray();
		}

		/// <summary>Converts one expression of the network (never called with null).</summary>
		protected virtual Expression TransformExpression(Expression expression, TransformationState state) {
			return expression;
		}

		/// <summary>Converts one of the network's constants.</summary>
		protected virtual ConstantSymbol TransformConstant(ConstantSymbol constant, TransformationState state) {
			return constant;
		}

		private Assignment TransformAssignment(Assignment assignment, TransformationState state) {
			Expression left = Transform(assignment.Left, state), right = Transform(assignment.Right, state);
			return left == assignment.Left && right == assignment.Right ? assignment : new Assignment((LValue)left, right, assignment.Location);
		}

		private Expression Transform(Expression expression, TransformationState state) {
			return expression == null ? null : TransformExpression(expression, state);
		}
	}

	/// <summary>The state of an <see cref="AutomatonVisitor{TState}"/>; subclass it to carry more.</summary>
	public class AutomatonVisitorState {
	}

	/// <summary>
	/// Visits the root expressions of a network: constant values, function bodies, global and local initial values,
	/// invariants, guards, deadlines, rates, probabilities and both sides of assignments (not properties).
	/// </summary>
	public abstract class AutomatonVisitor<TState> where TState : AutomatonVisitorState {
		protected void VisitNetwork(AutomataNetwork network, TState state) {
			if (network == null) throw new ArgumentNullException("network");
			foreach (ConstantSymbol constant in network.Constants)
				Visit(constant.Value, state);
			VisitFunctions(network.GlobalFunctions, state);
			foreach (Expression value in network.InitialValues)
				Visit(value, state);
			foreach (Automaton automaton in network.AutomataComposition.Elements) {
				VisitFunctions(automaton.Functions, state);
				foreach (Expression value in automaton.InitialValues)
					Visit(value, state);
				foreach (Location location in automaton.Locations) {
					Visit(location.Invariant, state);
					foreach (Edge edge in location.Edges) {
						Visit(edge.Guard, state);
						Visit(edge.Deadline, state);
						Visit(edge.Rate, state);
						foreach (Destination destination in edge.Targets) {
							Visit(destination.Probability, state);
							foreach (Assignment assignment in destination.Assignments) {
								Visit(assignment.Left, state);
								Visit(assignment.Right, state);
							}
						}
					}
				}
			}
		}

		/// <summary>Called for every root expression.</summary>
		protected virtual void VisitExpression(Expression expression, TState state) {
		}

		private void VisitFunctions(IEnumerable<FunctionSymbol> functions, TState state) {
			foreach (var function in functions.OfType<UserDefinedFunctionSymbol>())
				Visit(function.Body, state);
		}

		private void Visit(Expression expression, TState state) {
			if (expression != null)
				VisitExpression(expression, state);
		}
	}
}
