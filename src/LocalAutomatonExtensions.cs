using System;
using System.Collections.Generic;
using System.Linq;

using Modest.Automaton;
using Modest.Expressions;

namespace Modest.Executables.Mctau
{
	/// <summary>
	/// Contains miscellaneous utility extensions for the Object Model of automata.
	/// </summary>
	public static class LocalAutomatonExtensions
	{
		/// <summary>
		/// One shared instance serves every call, because the per-call callback travels in the
		/// state object rather than in the visitor.
		/// </summary>
		private static readonly ExpressionVisitor expressionVisitor = new ExpressionVisitor();

		/// <summary>
		/// Gets all functions on the specified <see cref="AutomataNetwork"/>.
		/// </summary>
		/// <param name="network">A <see cref="AutomataNetwork"/>.</param>
		/// <returns>All functions.</returns>
		public static IEnumerable<FunctionSymbol> GetFunctions(this AutomataNetwork network)
		{
			// Lazy sequence: global functions come first, then each automaton's functions in
			// composition order.
			return network.GlobalFunctions.Concat(network.AutomataComposition.Elements.SelectMany(a => a.Functions));
		}

		/// <summary>
		/// Gets all instances of the expression matching the specified predicate.
		/// </summary>
		/// <typeparam name="T">The type of the expressions to search for.</typeparam>
		/// <param name="network">A <see cref="AutomataNetwork"/>.</param>
		/// <param name="predicate">A predicate.</param>
		/// <returns>A list of all matching expressions.</returns>
		public static IEnumerable<T> FindInstances<T>(this AutomataNetwork network,
		                                              Func<T, bool> predicate)
			where T : Expression
		{
			LinkedList<T> instances = new LinkedList<T>();
			// Matches are collected eagerly while the network is traversed, so the returned list
			// does not change if the network changes afterwards.
			expressionVisitor.Visit(network, expression => instances.AddAll(expression.Descendants.OfType<T>().Where(predicate)));
			return instances;
		}

		#region ExpressionVisitor class
		private sealed class ExpressionVisitor : AutomatonVisitor<ExpressionVisitorState>
		{
			public void Visit(AutomataNetwork network, Action<Expression> visitor)
			{
				// Checked before traversal, so a null callback fails before any expression is
				// visited.
				if (visitor == null)
					throw new ArgumentNullException("visitor");

				VisitNetwork(network, new ExpressionVisitorState { Visitor = visitor });
			}

			protected override void VisitExpression(Expression expression, ExpressionVisitorState state)
			{
				state.Visitor(expression);
			}
		}
		#endregion

		#region ExpressionVisitorState class
		private sealed class ExpressionVisitorState : AutomatonVisitorState
		{
			public Action<Expression> Visitor;
		}
		#endregion
	}
}
