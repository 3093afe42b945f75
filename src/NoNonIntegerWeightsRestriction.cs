/*
 * Rejects NSHA-formalism models whose probabilistic edge weights are not integer-based at their
 * top level. Check walks every location of every automaton in the composition. For each edge with
 * more than one target, it inspects each target's Probability expression. A weight passes if it is
 * a precise numeric constant or a division whose left operand has integer type; any other weight
 * yields an error at the weight's location. Progress advances once per location, and Check returns
 * false when any weight failed.
 */
namespace Modest.Executables.Mctau
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel.Composition;
  using System.Linq;
  using Modest.Modularity;
  using Modest.Expressions;
  using Modest.Automaton;

  [Export(typeof(IComponent))]
  public class NoNonIntegerWeightsRestriction : IModelRestriction
  {
    public Guid Id
    {
      get { return ComponentId; }
    }

    public static Guid ComponentId
    {
      get { return new Guid("8a800942-46c8-4d4c-8a55-f1b3c30f405c"); }
    }

    public string Name
    {
      get { return "No non-integer weights"; }
    }

    public IEnumerable<Guid> ModellingFormalisms
    {
      get
      {
        yield return AutomatonComponents.NSHAModellingFormalism;
      }
    }

    public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
    {
      if (model == null)
        throw new ArgumentNullException(@"model");
      else if (errors == null)
        throw new ArgumentNullException(@"errors");

      var aModel = model as NSHAModel;
      if (aModel == null)
        throw new ArgumentException(); // Should not happen unless there are inconsistencies in the Modest back-end

      operationState.Status = @"Checking for non-integer weights...";

      bool result = true;
      List<IError> localErrors = new List<IError>();

      long counter = 0;
      // The total location count is the progress denominator: automata with 3 and 5 locations give
      // 8, so progress is 0.5 after the fourth location.
      long total = aModel.AutomataNetwork.AutomataComposition.Elements.Sum(a => a.LocationCount);
      foreach (Automaton a in aModel.AutomataNetwork.AutomataComposition.Elements)
      {
        foreach (Location loc in a.Locations)
        {
          for (int i = 0; i < loc.Edges.Length; i++)
          {
            // An edge with a single target is not a probabilistic choice, so its weight is not
            // checked.
            if (loc.Edges[i].Targets.Length == 1)
              continue;

            for (int j = 0; j < loc.Edges[i].Targets.Length; ++j)
            {
              // Only the weight's top-level node is examined, and the right operand of an accepted
              // Division is never inspected.
              Expression weight = loc.Edges[i].Targets[j].Probability;
              
              // Check constant
              if (weight is NumericValue && ((NumericValue) weight).Value.IsPrecise)
                continue;
              // Check single (flipping) division
              if (weight is Division && ((Division) weight).Left.Type is IntegerType)
                continue;

              localErrors.Add(
                new Error(String.Empty,
                          String.Format(@"Found non-integer weight '{0}'", weight.Format()),
                          Severity.Error,
                          weight.Location,
                          Id));
              result = false;
            }
          }
          // Pre-incrementing makes the last location yield exactly total/total, which is 1.0.
          operationState.Progress = (float) ++counter / (float) total;
        }
      }

      foreach (var err in localErrors)
        errors.Add(err);

      // Progress is set to 1.0 explicitly on success, which also covers a composition with no
      // locations, where the loop never sets it.
      if (result)
        operationState.Progress = 1.0f;
      operationState.MarkCompleted();

      return result;
    }
  }
}
