using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.Serialization;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Automaton {
	/// <summary>
	/// Splits each destination with an assignment <c>x = DiscreteUniform(a, b)</c> (constant a, b) into b-a+1 destinations,
	/// each with <c>x = k</c> and an equal share of the destination's probability. Other sampling expressions stay.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class UnrollDistributionsConversion : NSHAConversion {
		public UnrollDistributionsConversion()
			: base(AutomatonComponents.UnrollDistributionsConversion, "Unroll discrete uniform distributions", "Unrolling distributions...") {
		}

		protected override Edge[] TransformEdges(Edge[] edges, TransformationState state) {
			return base.TransformEdges(edges, state).Select(e => {
				Destination[] targets = e.Targets.SelectMany(Unroll).ToArray();
				return targets.SequenceEqual(e.Targets) ? e : new Edge(e.Label, e.SyncRole, e.Guard, e.Deadline, e.Rate, targets, e.Location);
			}).ToArray();
		}

		// Splits at the first unrollable assignment; the parts are unrolled in turn for the others.
		private static IEnumerable<Destination> Unroll(Destination d) {
			for (int i = 0; i < d.Assignments.Length; i++) {
				SamplingExpression s = d.Assignments[i].Right as SamplingExpression;
				long a, b;
				if (s == null || s.Distribution != Distribution.DiscreteUniform || s.Parameters.Length != 2
					|| !TryInteger(s.Parameters[0], out a) || !TryInteger(s.Parameters[1], out b) || b < a)
					continue;
				Assignment sampled = d.Assignments[i];
				int index = i;
				Expression share = Multiply(d.Probability ?? new NumericValue(1, s.Location),
					new Division(new NumericValue(1, s.Location), new NumericValue(b - a + 1, s.Location), s.Location));
				return Enumerable.Range(0, (int)(b - a + 1)).SelectMany(k => {
					Assignment[] assignments = (Assignment[])d.Assignments.Clone();
					assignments[index] = new Assignment(sampled.Left, new NumericValue(a + k, s.Location), sampled.Location);
					return Unroll(new Destination(share, assignments, d.TargetNode));
				}).ToArray();
			}
			return new[] { d };
		}

		private static bool TryInteger(Expression e, out long value) {
			NumericValue n = e.Optimize() as NumericValue;
			value = n != null && n.Value.IsInteger ? n.Value.Numerator : 0;
			return n != null && n.Value.IsInteger;
		}
	}

	/// <summary>
	/// Moves each edge's deadline into its source location's invariant: <c>true</c> gives <c>false</c>, a clock bound
	/// <c>c &gt;= k</c> or <c>k &lt;= c</c> gives <c>c &lt;= k</c> (and <c>false</c> gives nothing). Other deadlines stay on their edges.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class DeadlinesToInvariantsConversion : NSHAConversion {
		public DeadlinesToInvariantsConversion()
			: base(AutomatonComponents.DeadlinesToInvariantsConversion, "Convert deadlines to invariants", "Converting deadlines to invariants...") {
		}

		protected override Edge[] TransformEdges(Edge[] edges, TransformationState state) {
			return base.TransformEdges(edges, state).Select(e => {
				Expression invariant = e.Deadline == null ? null : ToInvariant(e.Deadline);
				if (invariant == null)
					return e;
				state.NewLocation.Invariant = And(state.NewLocation.Invariant, invariant);
				return new Edge(e.Label, e.SyncRole, e.Guard, null, e.Rate, e.Targets, e.Location);
			}).ToArray();
		}

		private static Expression ToInvariant(Expression deadline) {
			BooleanValue b = deadline as BooleanValue;
			if (b != null)
				return new BooleanValue(!b.Value, deadline.Location);
			GreaterThanOrEqual ge = deadline as GreaterThanOrEqual;
			LessThanOrEqual le = deadline as LessThanOrEqual;
			VariableReference clock = (ge != null ? ge.Left : le != null ? le.Right : null) as VariableReference;
			Expression bound = ge != null ? ge.Right : le != null ? le.Left : null;
			if (clock == null || (clock.Variable.Tag & VariableTags.Clock) == 0 || bound.ExpressionClass.ContainsAny(ExpressionClass.Numerical))
				return null;
			return new LessThanOrEqual(clock, bound, deadline.Location);
		}
	}

	/// <summary>
	/// Makes invariants hold on entry: every edge gets the invariant of each destination's target, with the destination's
	/// assignments substituted, conjoined to its guard.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class WeakToStrongInvariantsConversion : NSHAConversion {
		private readonly bool keepLiteralFalseInvariants;

		public WeakToStrongInvariantsConversion()
			: base(AutomatonComponents.WeakToStrongInvariantsConversion, "Convert weak to strong invariants", "Converting invariants...") {
		}

		private WeakToStrongInvariantsConversion(bool keepLiteralFalseInvariants)
			: this() {
			this.keepLiteralFalseInvariants = keepLiteralFalseInvariants;
		}

		public override IParameterObject GetDefaultConversionParameters() {
			return new Parameters();
		}

		protected override AutomataNetwork[] Convert(AutomataNetwork network, IParameterObject parameters) {
			return new[] { new WeakToStrongInvariantsConversion(Cast<Parameters>(parameters).KeepLiteralFalseInvariants).TransformNetwork(network) };
		}

		// With several destinations the edge gets the conjunction of all of them: it is only taken if every destination that
		// the probabilistic choice may pick enters its target legally (splitting the edge per destination would lose the distribution).
		protected override Edge[] TransformEdges(Edge[] edges, TransformationState state) {
			return base.TransformEdges(edges, state).Select(e => {
				Expression guard = e.Targets.Aggregate(e.Guard, (g, d) => And(g, EntryCondition(d)));
				return guard == e.Guard ? e : new Edge(e.Label, e.SyncRole, guard, e.Deadline, e.Rate, e.Targets, e.Location);
			}).ToArray();
		}

		private Expression EntryCondition(Destination d) {
			Expression invariant = d.TargetNode.Invariant;
			if (keepLiteralFalseInvariants && IsLiteral(invariant, false))
				return new BooleanValue(true, invariant.Location);
			// assignments are simultaneous; only plain variables are substituted
			var values = new Dictionary<VariableSymbol, Expression>();
			foreach (Assignment a in d.Assignments.Where(a => a.Left is VariableReference))
				values[((VariableReference)a.Left).Variable] = a.Right;
			return invariant.Replace(x => {
				VariableReference v = x as VariableReference;
				Expression value;
				return v != null && values.TryGetValue(v.Variable, out value) ? value : x;
			});
		}

		/// <summary>The parameters of <see cref="WeakToStrongInvariantsConversion"/>.</summary>
		[Serializable]
		public sealed class Parameters : ParameterObject {
			private bool keepLiteralFalseInvariants = true;

			public Parameters() {
			}

			private Parameters(Parameters other)
				: base(other) {
			}

			private Parameters(SerializationInfo information, StreamingContext context)
				: base(information, context) {
				keepLiteralFalseInvariants = information.GetBoolean("keepLiteralFalseInvariants");
			}

			/// <summary>Whether a literal <c>false</c> invariant stays as it is and adds no guard (default true).</summary>
			public bool KeepLiteralFalseInvariants {
				get { return keepLiteralFalseInvariants; }
				set {
					keepLiteralFalseInvariants = value;
					OnPropertyChanged("KeepLiteralFalseInvariants");
				}
			}

			public override void GetObjectData(SerializationInfo info, StreamingContext context) {
				info.AddValue("keepLiteralFalseInvariants", keepLiteralFalseInvariants);
			}

			public override void Load(IParameterObject parameters) {
				KeepLiteralFalseInvariants = Cast<Parameters>(parameters).keepLiteralFalseInvariants;
			}

			public override object Clone() {
				return new Parameters(this);
			}
		}
	}

	/// <summary>
	/// Folds constant subexpressions everywhere, drops edges whose guard folds to <c>false</c> and locations that no edge
	/// reaches from the initial one (the remaining locations keep their numbers).
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class NSHAOptimizationConversion : NSHAConversion {
		public NSHAOptimizationConversion()
			: base(AutomatonComponents.NSHAOptimizationConversion, "Optimize NSHA", "Optimizing...") {
		}

		protected override AutomataNetwork[] Convert(AutomataNetwork network, IParameterObject parameters) {
			AutomataNetwork n = TransformNetwork(network);
			return new[] { new AutomataNetwork(n.Constants, n.GlobalVariables, n.InitialValues, n.GlobalFunctions, n.EdgeLabels,
				TransformComposition(n.AutomataComposition, n.AutomataComposition.Elements.ToDictionary(a => a, Prune)), n.Properties) };
		}

		protected override Expression TransformExpression(Expression expression, TransformationState state) {
			return expression.Optimize();
		}

		protected override Edge[] TransformEdges(Edge[] edges, TransformationState state) {
			return base.TransformEdges(edges, state).Where(e => !IsLiteral(e.Guard, false)).ToArray();
		}

		// the alphabet stays, so that the automaton still blocks the actions of dropped edges
		private static Automaton Prune(Automaton a) {
			var reached = new HashSet<Location> { a.InitialLocation };
			var stack = new Stack<Location>(reached);
			while (stack.Count > 0)
				foreach (Destination d in stack.Pop().Edges.SelectMany(e => e.Targets))
					if (reached.Add(d.TargetNode))
						stack.Push(d.TargetNode);
			return reached.Count == a.LocationCount ? a : new Automaton(a.Name, a.Locations.Where(reached.Contains).ToArray(), a.InitialLocation,
				a.LocationVariable, a.Alphabet, a.Variables, a.InitialValues, a.Functions);
		}
	}

	/// <summary>
	/// Gives one model per experiment (in order), in which each constant without a value gets the experiment's value
	/// (constants whose values depend on it, and all references, are replaced accordingly). No experiments: the model unchanged.
	/// Function bodies and variable types keep referring to the open constant, which has the same name.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class ExperimentInstantiationConversion : NSHAConversion {
		private readonly IExperiment experiment;
		private readonly Dictionary<ConstantSymbol, ConstantSymbol> constants = new Dictionary<ConstantSymbol, ConstantSymbol>();

		public ExperimentInstantiationConversion()
			: base(AutomatonComponents.ExperimentInstantiationConversion, "Instantiate experiments", "Instantiating experiments...") {
		}

		private ExperimentInstantiationConversion(IExperiment experiment)
			: this() {
			this.experiment = experiment;
		}

		public override IParameterObject GetDefaultConversionParameters() {
			return new Parameters();
		}

		protected override AutomataNetwork[] Convert(AutomataNetwork network, IParameterObject parameters) {
			IExperiment[] experiments = Cast<Parameters>(parameters).Experiments;
			if (experiments == null || experiments.Length == 0)
				return new[] { network };
			return experiments.Select(e => new ExperimentInstantiationConversion(e).TransformNetwork(network)).ToArray();
		}

		protected override ConstantSymbol TransformConstant(ConstantSymbol constant, TransformationState state) {
			return Instantiate(constant);
		}

		protected override Expression TransformExpression(Expression expression, TransformationState state) {
			return expression.Replace(x => {
				ConstantReference r = x as ConstantReference;
				ConstantSymbol c = r == null ? null : Instantiate(r.Constant);
				return c == null || c == r.Constant ? x : new ConstantReference(c, x.Location);
			});
		}

		private ConstantSymbol Instantiate(ConstantSymbol constant) {
			ConstantSymbol result;
			if (!constants.TryGetValue(constant, out result)) {
				Expression value = constant.Value == null ? ToExpression(experiment[constant.Name], constant.Location) : TransformExpression(constant.Value, null);
				constants[constant] = result = value == constant.Value ? constant : new ConstantSymbol(constant.Name, constant.Type, value, constant.Location);
			}
			return result;
		}

		private static Expression ToExpression(TypedValue value, ILocation location) {
			object v = value == null ? null : value.Value;
			if (v is bool)
				return new BooleanValue((bool)v, location);
			if (v is long || v is int)
				return new NumericValue(System.Convert.ToInt64(v), location);
			if (!(v is double))
				return null;
			decimal m = (decimal)(double)v; // 15 significant digits: 0.1 stays exactly 1/10
			long denominator = 1;
			while (m != Math.Floor(m) && denominator < 100000000000000000L) {
				m *= 10;
				denominator *= 10;
			}
			return new NumericValue(new Rational((long)m, denominator), location);
		}

		/// <summary>The parameters of <see cref="ExperimentInstantiationConversion"/>.</summary>
		[Serializable]
		public sealed class Parameters : ParameterObject {
			[NonSerialized]
			private IExperiment[] experiments;

			public Parameters() {
			}

			private Parameters(Parameters other)
				: base(other) {
			}

			private Parameters(SerializationInfo information, StreamingContext context)
				: base(information, context) {
			}

			/// <summary>The experiments, one resulting model each (not serialized: they belong to one run).</summary>
			public IExperiment[] Experiments {
				get { return experiments; }
				set {
					experiments = value;
					OnPropertyChanged("Experiments");
				}
			}

			public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			}

			public override void Load(IParameterObject parameters) {
				Experiments = Cast<Parameters>(parameters).experiments;
			}

			public override object Clone() {
				return new Parameters(this);
			}
		}
	}
}
