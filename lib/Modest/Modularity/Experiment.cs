using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Modest.Modularity {
	/// <summary>
	/// Values for some parameters of a model.
	/// </summary>
	public sealed class Experiment : IExperiment {
		private readonly OrderedDictionary<string, TypedValue> values = new OrderedDictionary<string, TypedValue>();

		/// <summary>
		/// Creates an experiment that gives no values.
		/// </summary>
		public Experiment() {
		}

		public TypedValue this[string parameterName] {
			get {
				TypedValue value;
				return values.TryGetValue(parameterName, out value) ? value : TypedValue.Empty;
			}
		}

		/// <summary>
		/// Gets the values as <c>N=3, B=true</c>; an empty string if there are none.
		/// </summary>
		public override string ToString() {
			return String.Join(", ", values.Select(v => v.Key + "=" + (v.Value.Value is bool ? ((bool)v.Value.Value ? "true" : "false") : v.Value.ToString())));
		}

		/// <summary>
		/// Parses one experiment per string such as <c>"C1=5, C2=true, D=3.0"</c>.
		/// </summary>
		/// <returns>The experiments (one empty experiment if there are no strings), or <c>null</c> after reporting errors.</returns>
		public static IEnumerable<IExperiment> Parse(IEnumerable<IExperimentParameter> parameters, string[] experiments, IFormatProvider provider, LocationErrorHandler errors) {
			if (experiments == null || experiments.Length == 0)
				return new IExperiment[] { new Experiment() };
			Dictionary<string, IExperimentParameter> byName = parameters.ToDictionary(p => p.Name);
			List<IExperiment> result = new List<IExperiment>();
			bool success = true;
			foreach (string text in experiments) {
				Experiment experiment = new Experiment();
				foreach (string item in text.Split(',').Select(s => s.Trim()).Where(s => s.Length != 0)) {
					int equals = item.IndexOf('=');
					string name = equals < 0 ? item : item.Substring(0, equals).Trim();
					string valueText = equals < 0 ? null : item.Substring(equals + 1).Trim();
					IExperimentParameter parameter;
					if (!byName.TryGetValue(name, out parameter)) {
						errors(String.Empty, String.Format("Unknown constant \"{0}\" in experiment \"{1}\".", name, text), Severity.Error);
						success = false;
						continue;
					}
					object value = valueText == null ? null : ParseValue(valueText, parameter.Type.Type, provider);
					if (value == null) {
						errors(String.Empty, String.Format("Invalid value \"{0}\" for constant \"{1}\" in experiment \"{2}\".", valueText, name, text), Severity.Error);
						success = false;
						continue;
					}
					experiment.values[name] = new TypedValue(value, parameter.Type);
				}
				result.Add(experiment);
			}
			return success ? result : null;
		}

		private static object ParseValue(string text, Type type, IFormatProvider provider) {
			long l;
			bool b;
			double d;
			if (type == typeof(long) && Int64.TryParse(text, NumberStyles.Integer, provider, out l))
				return l;
			if (type == typeof(bool) && Boolean.TryParse(text, out b))
				return b;
			if (type == typeof(double) && Double.TryParse(text, NumberStyles.Float, provider, out d))
				return d;
			return null;
		}
	}
}
