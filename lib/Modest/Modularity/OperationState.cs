using System;
using System.Linq;
using System.Threading;

namespace Modest.Modularity {
	/// <summary>
	/// The progress and status of an operation; steps of an operation are bound to it as weighted children.
	/// </summary>
	public sealed class OperationState {
		private readonly OperationState root;
		private readonly float weight;
		private OperationState[] children;
		private float progress;
		private bool completed;
		private string status;

		public OperationState()
			: this(CancellationToken.None, 0) {
		}

		public OperationState(CancellationToken cancellationToken, int reportInterval) {
			root = this;
			weight = 1;
		}

		private OperationState(OperationState root, float weight) {
			this.root = root;
			this.weight = weight;
		}

		/// <summary>
		/// Raised on the root state whenever the status of it or of any of its steps changes.
		/// </summary>
		public event Action<string> StatusChanged;

		public string Status {
			get { return status; }
			set {
				status = value;
				Action<string> handler = root.StatusChanged;
				if (handler != null && value != null)
					handler(value);
			}
		}

		public float Progress {
			get {
				if (completed)
					return 1;
				return children == null ? progress : children.Sum(c => c.Progress * c.weight);
			}
			set { progress = Math.Max(0, Math.Min(1, value)); }
		}

		public bool IsCompleted {
			get { return completed; }
		}

		public void MarkCompleted() {
			completed = true;
		}

		/// <summary>
		/// Splits the operation into <paramref name="count"/> steps of equal weight.
		/// </summary>
		public OperationState[] Bind(int count) {
			return Bind(Enumerable.Repeat(1f, count).ToArray());
		}

		/// <summary>
		/// Splits the operation into one step per weight.
		/// </summary>
		public OperationState[] Bind(params float[] weights) {
			float total = weights.Sum();
			children = weights.Select(w => new OperationState(root, total > 0 ? w / total : 0)).ToArray();
			return children;
		}
	}
}
