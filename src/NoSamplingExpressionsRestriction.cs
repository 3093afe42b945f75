/*
 * Rejects NSHA-formalism models that contain any SamplingExpression in the automata network. Check
 * is exported to MEF as an IComponent. It finds every such expression, records one error per
 * occurrence at its location, and hands the collected errors to the error handler. It then marks
 * the operation complete and returns true only if none were found.
 */
namespace Modest.Executables.Mctau
{
  using System;
  using System.Collections.Generic;
  using System.ComponentModel.Composition;
  using Modest.Modularity;
  using Modest.Automaton;
  using Modest.Expressions;

  [Export(typeof(IComponent))]
  public class NoSamplingExpressionsRestriction : IModelRestriction
  {
    public Guid Id
    {
      get { return ComponentId; }
    }

    public static Guid ComponentId
    {
      get { return new Guid("8c0d5a6a-edc6-42b5-9d80-c6d14a9c4a01"); }
    }

    public string Name
    {
      get { return "No sampling expressions"; }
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

      operationState.Status = @"Checking for absence of sampling expressions...";

      bool result = true;
      List<IError> localErrors = new List<IError>();

      // The predicate accepts every node, so the lambda's parameter type alone decides what is
      // matched.
      var foundExprs = aModel.AutomataNetwork.FindInstances(
        (SamplingExpression _) => true);

      foreach (var expr in foundExprs)
      {
        localErrors.Add(
          new Error(String.Empty,
                    @"Found sampling expression",
                    Severity.Error,
                    expr.Location,
                    Id));
        result = false;
      }

      foreach (var err in localErrors)
        errors.Add(err);

      // Progress jumps straight to 1.0 because the search does not report intermediate progress.
      operationState.Progress = 1.0f;
      operationState.MarkCompleted();

      return result;
    }
  }
}
