using System;

namespace Modest.Expressions {
	/// <summary>
	/// Pushes boolean negations down to the atoms: comparisons flip (<c>!(a &lt; b)</c> becomes <c>a &gt;= b</c>),
	/// <c>&amp;&amp;</c> and <c>||</c> swap (De Morgan), double negations vanish and literals flip.
	/// A negated atom that cannot absorb it (e.g. a boolean variable) keeps its <c>!</c>. An LValue stays an LValue.
	/// </summary>
	public sealed class BooleanNotRemover {
		public Expression DoRemove(Expression expression) {
			if (expression == null) throw new ArgumentNullException("expression");
			return Remove(expression, false);
		}

		private Expression Remove(Expression e, bool negate) {
			if (e is BooleanNot)
				return Remove(((BooleanNot)e).Expression, !negate);
			if (e is BooleanAnd || e is BooleanOr) {
				var b = (BinaryOperator)e;
				Expression left = Remove(b.Left, negate), right = Remove(b.Right, negate);
				if ((e is BooleanAnd) != negate)
					return !negate && left == b.Left && right == b.Right ? e : new BooleanAnd(left, right, e.Location);
				return !negate && left == b.Left && right == b.Right ? e : new BooleanOr(left, right, e.Location);
			}
			if (negate && e is Conditional) {
				var c = (Conditional)e;
				return new Conditional(Remove(c.Condition, false), Remove(c.Then, true), Remove(c.Else, true), e.Location);
			}
			if (negate && e is BooleanValue)
				return new BooleanValue(!((BooleanValue)e).Value, e.Location);
			Expression rebuilt = e.Rebuild(child => Remove(child, false));
			if (!negate)
				return rebuilt;
			var cmp = rebuilt as Comparison;
			if (cmp != null) {
				Expression l = cmp.Left, r = cmp.Right;
				if (cmp is LessThan) return new GreaterThanOrEqual(l, r, e.Location);
				if (cmp is LessThanOrEqual) return new GreaterThan(l, r, e.Location);
				if (cmp is GreaterThan) return new LessThanOrEqual(l, r, e.Location);
				if (cmp is GreaterThanOrEqual) return new LessThan(l, r, e.Location);
				if (cmp is Equal) return new NotEqual(l, r, e.Location);
				if (cmp is NotEqual) return new Equal(l, r, e.Location);
			}
			return new BooleanNot(rebuilt, e.Location);
		}
	}
}
