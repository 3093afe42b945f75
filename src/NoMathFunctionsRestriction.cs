/*
 * Rejects models of the NSHA formalism that call the built-in floor or ceil functions anywhere in
 * the automata network. The class is exported through MEF as an IComponent. Its Check method
 * searches the network for matching FunctionCall nodes and records one error per call at that
 * call's source location. It then passes all errors to the caller's error handler and marks the
 * operation state complete. Check returns true when no such call was found and false otherwise.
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
  public class NoMathFunctionsRestriction : IModelRestriction
  {
    public Guid Id
    {
      get { return ComponentId; }
    }

    public static Guid ComponentId
    {
      // A new Guid is built on each read, but always from the same string, so Id and ComponentId
      // compare equal across calls and instances.
      get { return new Guid("94264eeb-40c0-4157-83a6-71e8b329064d"); }
    }

    public string Name
    {
      get { return "No usage of the built-in functions floor and ceil"; }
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

      // Any model that is not an NSHAModel is rejected with an ArgumentException; NSHA is the only
      // formalism listed in ModellingFormalisms.
      var aModel = model as NSHAModel;
      if (aModel == null)
        throw new ArgumentException(); // Should not happen unless there are inconsistencies in the Modest back-end

      operationState.Status = @"Checking for absence of disallowed built-in math functions...";

      bool result = true;
      List<IError> localErrors = new List<IError>();

      // Only the called symbol is compared, so every call to floor or ceil is reported, whatever
      // its arguments.
      var foundExprs = aModel.AutomataNetwork.FindInstances(
        (FunctionCall f) =>
          (f.Function == FunctionSymbol.Floor || f.Function == FunctionSymbol.Ceil));

      foreach (var expr in foundExprs)
      {
        localErrors.Add(
          new Error(String.Empty,
                    @"Found call to disallowed math function",
                    Severity.Error,
                    expr.Location,
                    Id));
        result = false;
      }

      // Errors reach the handler only after the whole search has finished.
      foreach (var err in localErrors)
        errors.Add(err);

      operationState.Progress = 1.0f;
      operationState.MarkCompleted();

      return result;
    }
  }
}
