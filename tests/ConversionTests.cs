using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Modest;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;
using Xunit;

namespace Mctau.Tests {
	public class ConversionTests {
		private sealed class Errors : IErrorHandler {
			public readonly List<Error> List = new List<Error>();
			public void Add(IError error) => List.Add((Error)error);
			public ComponentErrorHandler GetComponentErrorHandler(Guid id) => (c, m, s, l) => Add(new Error(c, m, s, l, id));
			public LocationErrorHandler GetLocationErrorHandler(ILocation l, Guid id) => (c, m, s) => Add(new Error(c, m, s, l, id));
		}

		private static readonly VariableSymbol C = new VariableSymbol("c", ClockType.Instance, VariableTags.Clock, null);
		private static readonly VariableSymbol X = new VariableSymbol("x", IntegerType.Instance, VariableTags.None, null);
		private static readonly VariableSymbol Y = new VariableSymbol("y", IntegerType.Instance, VariableTags.None, null);

		private static Expression Ref(VariableSymbol v) => new VariableReference(v, null);
		private static Expression N(long n) => new NumericValue(n, null);
		private static Assignment Set(VariableSymbol v, Expression e) => new Assignment(new VariableReference(v, null), e, null);
		private static Location Loc(string name, Expression invariant = null) { return new Location(new ConstantSymbol(name, IntegerType.Instance, null, null), invariant); }

		private static Edge E(Location target, Expression guard = null, Expression deadline = null, EdgeLabel label = null, params Assignment[] assignments) {
			return new Edge(label, SyncRole.None, guard, deadline, null, new[] { new Destination(null, assignments, target) }, null);
		}

		// an automaton of locations whose edges are given as (from, edge) pairs; the first location is the initial one
		private static Automaton Aut(string name, Location[] locations, params Tuple<int, Edge>[] edges) {
			foreach (var g in edges.GroupBy(t => t.Item1))
				locations[g.Key].Edges = g.Select(t => t.Item2).ToArray();
			return new Automaton(name, locations, locations[0], new VariableSymbol(name + "_loc", IntegerType.Instance, VariableTags.None, null), null, null, null, null);
		}

		private static AutomataNetwork Net(ConstantSymbol[] constants, params Automaton[] automata) {
			Composition<Automaton, EdgeLabel> c = new LeafComponent<Automaton, EdgeLabel>(automata.Last());
			foreach (Automaton a in automata.Reverse().Skip(1))
				c = new ParallelComposition<Automaton, EdgeLabel>(new LeafComponent<Automaton, EdgeLabel>(a), c);
			return new AutomataNetwork(constants, new[] { X, Y }, null, null, null, c, null);
		}

		private static AutomataNetwork[] Run(Guid id, AutomataNetwork network, Action<IParameterObject> setup = null) {
			Components.Instance.LoadPlugin(typeof(NSHAConversion).Assembly);
			var conversion = (IModelConversion)Components.Instance.GetRequired(id);
			IParameterObject parameters = conversion.GetDefaultConversionParameters();
			if (setup != null) setup(parameters);
			var models = conversion.Convert(parameters, new NSHAModel(network, null, null, null, null), new OperationState(), new Errors());
			return models.Select(m => ((NSHAModel)m).AutomataNetwork).ToArray();
		}

		private static Automaton Single(AutomataNetwork network) => network.AutomataComposition.Elements.Single();

		[Fact]
		public void UnrollSplitsDiscreteUniform() {
			Location l0 = Loc("l0"), l1 = Loc("l1");
			var sample = new SamplingExpression(Distribution.DiscreteUniform, new[] { N(1), N(3) }, null);
			var network = Net(null, Aut("A", new[] { l0, l1 }, Tuple.Create(0, E(l1, null, null, null, Set(X, sample), Set(Y, N(0))))));
			Destination[] ds = Single(Run(AutomatonComponents.UnrollDistributionsConversion, network)[0]).InitialLocation.Edges.Single().Targets;
			Assert.Equal(new[] { "x = 1 y = 0", "x = 2 y = 0", "x = 3 y = 0" }, ds.Select(d => String.Join(" ", d.Assignments.Select(a => a.ToString()))));
			Assert.All(ds, d => Assert.Equal(new Rational(1, 3), ((NumericValue)d.Probability).Value));
		}

		[Fact]
		public void DeadlinesBecomeInvariants() {
			Location a = Loc("a"), b = Loc("b"), c = Loc("c");
			var network = Net(null, Aut("A", new[] { a, b, c }, Tuple.Create(0, E(b, null, new GreaterThanOrEqual(Ref(C), N(5), null))),
				Tuple.Create(1, E(c, null, new BooleanValue(true, null))), Tuple.Create(2, E(a, null, new GreaterThan(Ref(C), N(1), null)))));
			Location[] ls = Single(Run(AutomatonComponents.DeadlinesToInvariantsConversion, network)[0]).Locations;
			Assert.Equal(new[] { "c <= 5", "false", "true" }, ls.Select(l => l.Invariant.ToString()));
			Assert.Equal(new[] { false, false, true }, ls.Select(l => l.Edges[0].Deadline != null));
		}

		[Fact]
		public void WeakToStrongSubstitutesAssignments() {
			Location a = Loc("a"), b = Loc("b", new LessThanOrEqual(Ref(C), N(3), null)), u = Loc("u", new BooleanValue(false, null));
			var network = Net(null, Aut("A", new[] { a, b, u }, Tuple.Create(0, E(b, Ref(X), null, null, Set(C, N(0)))), Tuple.Create(0, E(b)), Tuple.Create(1, E(u))));
			Automaton result = Single(Run(AutomatonComponents.WeakToStrongInvariantsConversion, network)[0]);
			Assert.Equal(new[] { "x && 0 <= 3", "c <= 3" }, result.Locations[0].Edges.Select(e => e.Guard.ToString()));
			Assert.Equal("true", result.Locations[1].Edges[0].Guard.ToString());
			result = Single(Run(AutomatonComponents.WeakToStrongInvariantsConversion, network, p => p.SetValue("KeepLiteralFalseInvariants", false))[0]);
			Assert.Equal("false", result.Locations[1].Edges[0].Guard.ToString());
		}

		[Fact]
		public void OptimizationDropsFalseEdgesAndUnreachableLocations() {
			Location a = Loc("a"), b = Loc("b"), c = Loc("c");
			var network = Net(null, Aut("A", new[] { a, b, c }, Tuple.Create(0, E(b, new LessThan(N(2), N(1), null))), Tuple.Create(0, E(c, new LessThan(Ref(X), new Addition(N(1), N(2), null), null)))));
			Automaton result = Single(Run(AutomatonComponents.NSHAOptimizationConversion, network)[0]);
			Assert.Equal(new[] { "a", "c" }, result.Locations.Select(l => l.ToString()));
			Assert.Equal("x < 3", result.InitialLocation.Edges.Single().Guard.ToString());
			Assert.Same(c.Number, result.Locations[1].Number);
		}

		[Fact]
		public void ExperimentsGiveOneModelEach() {
			var k = new ConstantSymbol("K", IntegerType.Instance, null, null);
			Location a = Loc("a");
			var network = Net(new[] { k }, Aut("A", new[] { a }, Tuple.Create(0, E(a, new LessThan(Ref(X), new ConstantReference(k, null), null)))));
			IExperiment[] experiments = Experiment.Parse(new[] { k }, new[] { "K=4", "K=7" }, CultureInfo.InvariantCulture, (c, m, s) => Assert.Fail(m)).ToArray();
			AutomataNetwork[] results = Run(AutomatonComponents.ExperimentInstantiationConversion, network, p => p.SetValue("Experiments", experiments));
			Assert.Equal(new[] { "4", "7" }, results.Select(n => n.Constants.Single().Value.ToString()));
			Assert.Equal("x < 7", Single(results[1]).InitialLocation.Edges[0].Guard.Optimize().ToString());
			Assert.Single(Run(AutomatonComponents.ExperimentInstantiationConversion, network));
		}

		[Fact]
		public void FlatteningCombinesSharedActions() {
			var act = new EdgeLabel("act", SyncMode.Synchronized);
			Location a0 = Loc("a0"), a1 = Loc("a1", new LessThanOrEqual(Ref(C), N(2), null)), b0 = Loc("b0"), b1 = Loc("b1"), b2 = Loc("b2");
			var network = Net(null, Aut("A", new[] { a0, a1 }, Tuple.Create(0, E(a1, Ref(X), null, act, Set(X, N(1))))),
				Aut("B", new[] { b0, b1, b2 }, Tuple.Create(0, E(b1, Ref(Y), null, act, Set(Y, N(2)))), Tuple.Create(1, E(b2))));
			AutomataNetwork result = Run(AutomatonComponents.FlatteningConversion, network)[0];
			Automaton product = Assert.IsType<LeafComponent<Automaton, EdgeLabel>>(result.AutomataComposition).Element;
			Edge combined = product.InitialLocation.Edges.Single();
			Assert.Equal("act", combined.Label.Name);
			Assert.Equal(SyncMode.None, combined.Label.SyncMode);
			Assert.Equal("x && y", combined.Guard.ToString());
			Assert.Equal(new[] { "x = 1", "y = 2" }, combined.Targets.Single().Assignments.Select(s => s.ToString()));
			Assert.Equal(3, product.LocationCount);
			Assert.Equal("c <= 2", combined.Targets[0].TargetNode.Invariant.ToString());
		}

		[Fact]
		public void NoDeadlinesReportsRemainingDeadline() {
			Location a = Loc("a");
			var at = new DocumentLocation(null, 3, 7);
			var model = new NSHAModel(Net(null, Aut("A", new[] { a }, Tuple.Create(0, E(a, null, new GreaterThan(Ref(C), N(1), at))))), null, null, null, null);
			Func<Guid, IModelRestriction> get = id => (IModelRestriction)Components.Instance.GetRequired(id);
			var errors = new Errors();
			Components.Instance.LoadPlugin(typeof(NSHAConversion).Assembly);
			Assert.False(get(AutomatonComponents.NoDeadlinesRestriction).Check(model, new OperationState(), errors));
			Assert.Same(at, errors.List.Single().Location);
			Assert.Equal(Severity.Error, errors.List.Single().Severity);
			Assert.True(get(AutomatonComponents.NoRatesRestriction).Check(model, new OperationState(), errors));
		}
	}
}
