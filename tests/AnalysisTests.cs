using System.IO;
using Xunit;

namespace Mctau.Tests {
	public class AnalysisTests {
		private const string Counter = "action tick; const int MAX; int(0..5) n = 0; property Reaches = E<> n == 3; property Stops = Pmax(<> deadlock);\n"
			+ "process P() { do { :: when(n < MAX) tick {= n = n + 1 =} } } P()";

		[Fact]
		public void AnalysisPrintsEveryPropertysVerdict() {
			using (Mctau mctau = new Mctau()) {
				string output = mctau.Run(Path.Combine(Mctau.RepositoryRoot, "examples", "channel.modest")).Output;
				Assert.Equal("Experiment: (no constants)\nProperty Bounded\n  Result: True\n  States stored: 18\n  States explored: 18\nProperty NeverLost\n  Result: False\n",
					output.Substring(0, output.IndexOf("  States", output.IndexOf("NeverLost"))).Replace("\r", ""));
				Assert.Contains("Property Done\n  Result: [0, 1]\n", output);
				Assert.Contains("Property Sent\n  Result: 1\n", output);
				Assert.Contains("Property Overflow\n  Result: 0\n", output);
			}
		}

		[Fact]
		public void EachExperimentGivesItsOwnResults() {
			using (Mctau mctau = new Mctau()) {
				mctau.Write("m.modest", Counter);
				string output = mctau.Run("m.modest", "-E", "MAX=3", "-E", "MAX=2").Output;
				Assert.Contains("Experiment: MAX=3\nProperty Reaches\n  Result: True\n", output);
				Assert.Contains("Experiment: MAX=2\nProperty Reaches\n  Result: False\n", output);
			}
		}

		[Fact]
		public void AnOpenConstantWithoutAValueIsReported() {
			using (Mctau mctau = new Mctau()) {
				mctau.Write("m.modest", Counter);
				var result = mctau.Run("m.modest");
				Assert.Contains("m.modest: error: Experiment does not specify a value for parameter 'MAX'", result.Error);
				Assert.Equal("", result.Output);
			}
		}

		[Fact]
		public void WithoutVerifytaTheAnalysisStops() {
			using (Mctau mctau = new Mctau()) {
				mctau.Write("m.modest", Counter);
				mctau.Path = "/nonexistent";
				Assert.Contains("error: UPPAAL verifyta executable could not be found.", mctau.Run("m.modest", "-E", "MAX=1").Error);
			}
		}
	}
}
