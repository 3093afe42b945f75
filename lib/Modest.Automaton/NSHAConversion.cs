using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Automaton {
	/// <summary>
	/// The base of the NSHA-to-NSHA conversions: the <see cref="IModelConversion"/> boilerplate around <see cref="Convert(AutomataNetwork, IParameterObject)"/>,
	/// which by default runs the <see cref="AutomatonConverter"/> hooks of the subclass once (edge-local conversions only override those).
	/// </summary>
	public abstract class NSHAConversion : AutomatonConverter, IModelConversion {
		private readonly Guid id;
		private readonly string name, status;

		protected NSHAConversion(Guid id, string name, string status) {
			this.id = id;
			this.name = name;
			this.status = status;
		}

		public Guid Id { get { return id; } }
		public string Name { get { return name; } }
		public Guid SourceFormalism { get { return AutomatonComponents.NSHAModellingFormalism; } }
		public Guid TargetFormalism { get { return AutomatonComponents.NSHAModellingFormalism; } }
		public IParameterObject EngineParameters { get { return null; } }

		public IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters) {
			return Enumerable.Empty<Guid>();
		}

		public IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters) {
			return Enumerable.Empty<Guid>();
		}

		public virtual IParameterObject GetDefaultConversionParameters() {
			return ParameterObject.Empty;
		}

		public IModel[] Convert(IParameterObject conversionParameters, IModel source, OperationState operationState, IErrorHandler errors) {
			if (conversionParameters == null) throw new ArgumentNullException("conversionParameters");
			if (source == null) throw new ArgumentNullException("source");
			if (errors == null) throw new ArgumentNullException("errors");
			NSHAModel nsha = source as NSHAModel;
			if (nsha == null) throw new ArgumentException("The model is not an NSHAModel.", "source");
			operationState.Status = status;
			IModel[] result = Convert(nsha.AutomataNetwork, conversionParameters)
				.Select(n => (IModel)new NSHAModel(n, null, source.OriginalDocument, source.Restrictions, source.Tags)).ToArray();
			operationState.Progress = 1;
			operationState.MarkCompleted();
			return result;
		}

		/// <summary>Returns the converted networks (one for all conversions but experiment instantiation).</summary>
		protected virtual AutomataNetwork[] Convert(AutomataNetwork network, IParameterObject parameters) {
			return new[] { TransformNetwork(network) };
		}

		/// <summary>Checks and casts the parameter object of a conversion that has parameters.</summary>
		protected static T Cast<T>(IParameterObject parameters) where T : ParameterObject {
			T result = parameters as T;
			if (result == null) throw new ArgumentException("Expected a " + typeof(T).FullName + ".", "parameters");
			return result;
		}

		/// <summary>The conjunction of two conditions, folding literal operands.</summary>
		internal static Expression And(Expression a, Expression b) {
			if (IsLiteral(a, true) || IsLiteral(b, false)) return b;
			if (IsLiteral(b, true) || IsLiteral(a, false)) return a;
			return new BooleanAnd(a, b, a.Location);
		}

		internal static bool IsLiteral(Expression e, bool value) {
			BooleanValue b = e as BooleanValue;
			return b != null && b.Value == value;
		}

		/// <summary>
		/// The product of two probabilities (null: 1). Divisions stay one division with the product of their sides, so that an
		/// integer weight over a sum stays an integer weight; constant results fold to numbers.
		/// </summary>
		internal static Expression Multiply(Expression a, Expression b) {
			if (a == null || b == null) return a ?? b;
			Division x = a as Division, y = b as Division;
			if (x == null && y == null) return new Multiplication(a, b, a.Location).Optimize();
			Expression one = new NumericValue(1, a.Location);
			return new Division(new Multiplication(x == null ? a : x.Left, y == null ? b : y.Left, a.Location),
				new Multiplication(x == null ? one : x.Right, y == null ? one : y.Right, a.Location), a.Location).Optimize();
		}
	}
}
