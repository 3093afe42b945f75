using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Modest.Modularity;
using Modest.Automaton;
using Modest.CommandLine;

namespace Modest.Executables.Mctau
{
	/// <summary>
	/// Parameters of the MctauAnalysisToolchain.
	/// </summary>
	[Serializable]
	public class MctauAnalysisParameters : ParameterObject {

		/// <summary>
		/// Indicates whether the model should be flattened, i.e. transformed into a single automaton.
		/// </summary>
		private bool flattenModel = false;

		/// <summary>
		/// Backing field for Probabilities; false unless set or loaded.
		/// </summary>
		private bool probabilities = false;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="MctauAnalysisParameters"/> class.
		/// </summary>
		public MctauAnalysisParameters() {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MctauAnalysisParameters"/> class
		/// as a copy of another <see cref="MctauAnalysisParameters"/> instance.
		/// </summary>
		/// <param name="other">The instance to copy from.</param>
		public MctauAnalysisParameters(MctauAnalysisParameters other)
			: base(other) {
		}

		/// <summary>
		/// Initializes a new instance of the MctauAnalysisParameters class with serialized data.
		/// </summary>
		public MctauAnalysisParameters(SerializationInfo information, StreamingContext context)
			: base(information, context) {
			// These keys must match the names written in GetObjectData, or reading a serialized
			// instance fails. Because the assignment goes through the properties, a stored true
			// raises a change notification.
			FlattenModel = information.GetBoolean("flattenModel");
			Probabilities = information.GetBoolean("probabilities");
		}
		
		/// <inheritdoc />
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			// Renaming either key breaks reading instances serialized with the other name.
			info.AddValue("flattenModel", flattenModel);
			info.AddValue("probabilities", probabilities);
		}

		
		/// <summary>
		/// Loads all parameters from another parameter object.
		/// </summary>
		/// <param name="parameters">The parameter object to copy the parameters from.</param>
		/// <exception cref="System.ArgumentNullException"><c>parameters</c> is <c>null</c>.</exception>
		/// <exception cref="System.ArgumentException"><c>parameters</c> is of different type.</exception>
		public override void Load(IParameterObject parameters) {
			if (parameters == null)
				throw new ArgumentNullException("parameters");
			// Any other IParameterObject type, even a related one, is rejected with
			// ArgumentException.
			MctauAnalysisParameters mctauAnalysisParameters = parameters as MctauAnalysisParameters;
			if (mctauAnalysisParameters == null)
				throw new ArgumentException();

			// Assigning through the properties notifies listeners, but only for values that
			// actually differ.
			FlattenModel = mctauAnalysisParameters.flattenModel;
			Probabilities = mctauAnalysisParameters.probabilities;
		}
		
		/// <inheritdoc />
		public override object Clone() {
			return new MctauAnalysisParameters(this);
		}
		

		[Browsable(true)]
		[Category("")]
		[Description("Export probabilities (Uppaal PRO)")]
		public bool Probabilities {
			get { return probabilities; }
			set {
				// Setting the current value again raises no notification.
				if (probabilities != value) {
					probabilities = value;
					OnPropertyChanged("Probabilities");
				}
			}
		}

		[Browsable(true)]
		[Category("")]
		[Description("Flatten the model, i.e. generate only one automaton.")]
		public bool FlattenModel {
			get { return flattenModel; }
			set {
				if (flattenModel != value) {
					flattenModel = value;
					OnPropertyChanged("FlattenModel");
				}
			}
		}
	}
}
