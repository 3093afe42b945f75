/*
 * Exact fraction arithmetic on two long fields that falls back to a double when a step overflows.
 * Each constructor reduces the fraction and keeps the denominator positive. The arithmetic
 * operators pass through Exact, which tries the checked fraction form when both operands are exact
 * and otherwise, or on OverflowException, builds an imprecise value from the double results.
 * Comparison, equality and the relational operators all go through CompareTo.
 */
using System;
using System.Globalization;

namespace Modest {
	/// <summary>
	/// An exact fraction of two <see cref="long"/> values; where a result does not fit, it is held as
	/// a <see cref="double"/> and is no longer precise.
	/// </summary>
	public struct Rational : IEquatable<Rational>, IComparable<Rational> {
		/// <summary>
		/// A default-constructed value leaves denominator as 0, so reads go through Denominator,
		/// which maps 0 to 1 and makes the default an exact 0/1.
		/// </summary>
		private readonly long numerator, denominator;
		private readonly double approximation;
		private readonly bool imprecise;

		public Rational(long numerator, long denominator) {
			if (denominator == 0)
				throw new DivideByZeroException();
			// Moving the sign to the numerator keeps the denominator positive, which CompareTo's
			// cross-multiplication depends on; negating long.MinValue throws OverflowException.
			if (denominator < 0) {
				numerator = checked(-numerator);
				denominator = checked(-denominator);
			}
			// Reduces to lowest terms, so equal fractions share fields and hash alike; for example
			// 4/-6 becomes -4/6, then gcd 2 gives -2/3, and 0/5 gives gcd 5 and so 0/1.
			long gcd = Gcd(Math.Abs(numerator), denominator);
			this.numerator = numerator / gcd;
			this.denominator = denominator / gcd;
			approximation = 0;
			imprecise = false;
		}

		private Rational(double approximation) {
			numerator = 0;
			denominator = 1;
			this.approximation = approximation;
			imprecise = true;
		}

		public bool IsPrecise {
			get { return !imprecise; }
		}

		public long Numerator {
			get { return numerator; }
		}

		public long Denominator {
			get { return denominator == 0 ? 1 : denominator; }
		}

		public bool IsInteger {
			get { return IsPrecise && Denominator == 1; }
		}

		private static long Gcd(long a, long b) {
			while (b != 0) {
				long t = a % b;
				a = b;
				b = t;
			}
			// The value 1 is returned only when both inputs are zero, so the callers' divisions
			// never divide by zero.
			return a == 0 ? 1 : a;
		}

		/// <summary>
		/// Only OverflowException is caught; dividing by an exact zero still throws
		/// DivideByZeroException from the constructor.
		/// </summary>
		private static Rational Exact(Func<Rational> exact, Func<double> approximate, Rational a, Rational b) {
			if (a.IsPrecise && b.IsPrecise) {
				try {
					return exact();
				} catch (OverflowException) {
				}
			}
			return new Rational(approximate());
		}

		public static implicit operator Rational(long value) {
			return new Rational(value, 1);
		}

		public static explicit operator double(Rational value) {
			return value.IsPrecise ? (double)value.numerator / value.Denominator : value.approximation;
		}

		public static explicit operator float(Rational value) {
			return (float)(double)value;
		}

		public static Rational operator +(Rational a, Rational b) {
			// Cross-multiplies and lets the constructor reduce; for example 1/2 + 1/3 gives (1*3 +
			// 1*2)/(2*3) = 5/6.
			return Exact(() => new Rational(checked(a.numerator * b.Denominator + b.numerator * a.Denominator), checked(a.Denominator * b.Denominator)), () => (double)a + (double)b, a, b);
		}

		public static Rational operator -(Rational a, Rational b) {
			return Exact(() => new Rational(checked(a.numerator * b.Denominator - b.numerator * a.Denominator), checked(a.Denominator * b.Denominator)), () => (double)a - (double)b, a, b);
		}

		public static Rational operator -(Rational a) {
			return a.IsPrecise ? new Rational(checked(-a.numerator), a.Denominator) : new Rational(-a.approximation);
		}

		public static Rational operator *(Rational a, Rational b) {
			return Exact(() => new Rational(checked(a.numerator * b.numerator), checked(a.Denominator * b.Denominator)), () => (double)a * (double)b, a, b);
		}

		public static Rational operator /(Rational a, Rational b) {
			return Exact(() => new Rational(checked(a.numerator * b.Denominator), checked(a.Denominator * b.numerator)), () => (double)a / (double)b, a, b);
		}

		public int CompareTo(Rational other) {
			// Compares n1*d2 with n2*d1, which is valid because both denominators are positive,
			// using decimal for its wider range than long.
			if (IsPrecise && other.IsPrecise)
				return ((decimal)numerator * other.Denominator).CompareTo((decimal)other.numerator * Denominator);
			// A mixed or imprecise pair is compared as doubles.
			return ((double)this).CompareTo((double)other);
		}

		public static bool operator <(Rational a, Rational b) {
			return a.CompareTo(b) < 0;
		}

		public static bool operator >(Rational a, Rational b) {
			return a.CompareTo(b) > 0;
		}

		public static bool operator <=(Rational a, Rational b) {
			return a.CompareTo(b) <= 0;
		}

		public static bool operator >=(Rational a, Rational b) {
			return a.CompareTo(b) >= 0;
		}

		public static bool operator ==(Rational a, Rational b) {
			return a.Equals(b);
		}

		public static bool operator !=(Rational a, Rational b) {
			return !a.Equals(b);
		}

		public bool Equals(Rational other) {
			return CompareTo(other) == 0;
		}

		public override bool Equals(object obj) {
			return obj is Rational && Equals((Rational)obj);
		}

		public override int GetHashCode() {
			return IsPrecise ? HashCode.Combine(numerator, Denominator) : approximation.GetHashCode();
		}

		public override string ToString() {
			if (!IsPrecise)
				return approximation.ToString(CultureInfo.InvariantCulture);
			// Prints "5/6", or just the numerator when the denominator is 1.
			return Denominator == 1 ? numerator.ToString(CultureInfo.InvariantCulture) : String.Format(CultureInfo.InvariantCulture, "{0}/{1}", numerator, Denominator);
		}
	}
}
