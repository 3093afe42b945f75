/*
 * Parses the files of a model into lists of declared symbols and a tree of behaviour nodes. One
 * Parser serves all files: Parse is called once per file, reading declarations until none matches
 * and then an optional system behaviour, and Finish is called last to check process calls and that
 * a system was given. Names are resolved as they are read, against a global scope shared by all
 * files and a local scope that is set only while a function body or a process is parsed. Semantic
 * errors are reported and counted without stopping, while a syntax error throws and ends the
 * current file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Language {
	/// <summary>
	/// The kinds of behaviour nodes.
	/// </summary>
	internal enum Kind {
		Action, Palt, Stop, Break, Call, When, Urgent, Invariant, Alt, Do, Par, Restrict, Relabel, Sequence
	}

	/// <summary>
	/// A behaviour: an action (<see cref="Name"/> null for <c>tau</c> and bare assignments) or <c>palt</c>
	/// (one assignment list, weight and optional continuation per branch), or an operator over <see cref="Children"/>.
	/// </summary>
	internal sealed class Node {
		public Node(Kind kind, Token at) {
			Kind = kind;
			At = at;
		}

		/// <summary>
		/// Expression holds the condition of When, Urgent and Invariant nodes. For a Palt, Weights,
		/// Assignments and Children are parallel arrays with one entry per branch, where a null
		/// child marks a branch without continuation; an Action has exactly one assignment list.
		/// </summary>
		public Kind Kind;
		public Token At;
		public string Name;
		public Expression Expression;
		public Expression[] Weights;
		public Assignment[][] Assignments;
		public Node[] Children;
		/// <summary>
		/// For Relabel, Labels[i] is renamed to Targets[i]; Restrict uses only Labels.
		/// </summary>
		public string[] Labels, Targets;
	}

	/// <summary>
	/// A process declaration: its local variables with their initial values (null: the default) and its behaviour.
	/// </summary>
	internal sealed class Process {
		public readonly List<VariableSymbol> Locals = new List<VariableSymbol>();
		/// <summary>
		/// Parallel to Locals: Values[i] is the initial value of Locals[i].
		/// </summary>
		public readonly List<Expression> Values = new List<Expression>();
		public Node Body;
	}

	/// <summary>
	/// A recursive-descent parser of the Modest subset; it resolves names while parsing (declaration before use,
	/// except for process calls) and collects the declarations of all files of a model.
	/// </summary>
	internal sealed class Parser {
		/// <summary>
		/// Words in this set are never accepted as names. A, E, Pmin, Pmax, U, time, deadlock and
		/// the built-in function names are not in it, so they are matched as ordinary names and can
		/// be declared by the model.
		/// </summary>
		private static readonly HashSet<string> keywords = new HashSet<string> { "action", "const", "function", "property", "process",
			"bool", "int", "real", "clock", "when", "urgent", "invariant", "alt", "do", "par", "restrict", "relabel", "by", "palt",
			"tau", "stop", "break", "true", "false" };
		/// <summary>
		/// Binary operator levels from loosest to tightest, each folded left to right; for example
		/// a || b &amp;&amp; c parses as a || (b &amp;&amp; c), and 1 - 2 - 3 as (1 - 2) - 3.
		/// </summary>
		private static readonly string[][] levels = { new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" },
			new[] { "+", "-" }, new[] { "*", "/", "%" } };
		/// <summary>
		/// Used only for names that are not declared, so a declaration of the same name takes
		/// precedence.
		/// </summary>
		private static readonly Dictionary<string, FunctionSymbol> builtins = new Dictionary<string, FunctionSymbol> {
			{ "min", FunctionSymbol.Min }, { "max", FunctionSymbol.Max }, { "pow", FunctionSymbol.Pow }, { "floor", FunctionSymbol.Floor }, { "ceil", FunctionSymbol.Ceil } };
		private static readonly Assignment[] none = new Assignment[0];

		private readonly IErrorHandler errors;
		private readonly Guid componentId;
		/// <summary>
		/// Maps each global name to its symbol: an action is stored as its own name string, and the
		/// other values are constants, variables, functions, properties and processes.
		/// </summary>
		private readonly Dictionary<string, object> globals = new Dictionary<string, object>();
		/// <summary>
		/// Process calls are only recorded while parsing and checked in Finish, since a process may
		/// be called before its declaration or from another file.
		/// </summary>
		private readonly List<Token> calls = new List<Token>();
		private Dictionary<string, object> locals;
		private List<Token> tokens;
		/// <summary>
		/// Last token of the most recently parsed file; Finish places the missing-behaviour error
		/// there, and it stays null if no file was parsed.
		/// </summary>
		private Token end;
		/// <summary>
		/// loops is the nesting depth of do blocks in the behaviour being parsed and decides
		/// whether break is allowed.
		/// </summary>
		private int position, loops, errorCount;

		public readonly List<string> Actions = new List<string>();
		public readonly List<ConstantSymbol> Constants = new List<ConstantSymbol>();
		public readonly List<VariableSymbol> Variables = new List<VariableSymbol>();
		/// <summary>
		/// Parallel to Variables: Values[i] is the initial value of Variables[i], or null.
		/// </summary>
		public readonly List<Expression> Values = new List<Expression>();
		public readonly List<UserDefinedFunctionSymbol> Functions = new List<UserDefinedFunctionSymbol>();
		public readonly List<Property> Properties = new List<Property>();
		public Node System;

		public Parser(IErrorHandler errors, Guid componentId) {
			this.errors = errors;
			this.componentId = componentId;
		}

		public int ErrorCount {
			get { return errorCount; }
		}

		/// <summary>
		/// Returns null both for an undeclared name and for a name that denotes something other
		/// than a process.
		/// </summary>
		public Process GetProcess(string name) {
			object process;
			globals.TryGetValue(name, out process);
			return process as Process;
		}

		public void Error(string message, Token at) {
			errors.Add(new Error("", message, Severity.Error, at.Location, componentId));
			errorCount++;
		}

		/// <summary>Parses one file: declarations, then optionally the system behaviour.</summary>
		public void Parse(string text, IDocument document) {
			try {
				// A syntax error inside a function or process leaves its scope set, so the scope
				// is cleared at the start of each file.
				locals = null;
				tokens = Lexer.Lex(text, document);
				position = 0;
				// Lex always ends with an End token, so the list is never empty.
				end = tokens[tokens.Count - 1];
				while (Declaration()) { }
				if (Current.Kind != Token.End) {
					Token at = Current;
					loops = 0;
					Node system = Behaviour();
					// A second system behaviour is reported and then replaces the first.
					if (System != null)
						Error("The system behaviour is given twice", at);
					System = system;
				}
				if (Current.Kind != Token.End)
					throw Unexpected("end of file");
			} catch (SyntaxError e) {
				// Only the first syntax error of a file is reported; declarations read before it
				// stay in the lists.
				Error("Syntax error: " + e.Message, e.At);
			}
		}

		/// <summary>Checks the process calls and the presence of a system; false if there were errors.</summary>
		public bool Finish() {
			foreach (Token call in calls)
				if (GetProcess(call.Text) == null)
					NameError(call, "a process");
			// No extra error is added when earlier errors already explain the missing system.
			if (System == null && end != null && errorCount == 0)
				Error("Syntax error: expected a behaviour but found end of file", end);
			return errorCount == 0 && System != null;
		}

		private Token Current {
			get { return tokens[position]; }
		}

		private Token Peek(int offset) {
			// Clamps to the End token, so looking past the end of the file yields End.
			return tokens[Math.Min(position + offset, tokens.Count - 1)];
		}

		private bool Is(string text) {
			// Keywords and symbols are both matched by text here; a number or the End token never
			// matches.
			return Current.Kind != Token.Number && Current.Kind != Token.End && Current.Text == text;
		}

		private bool Accept(string text) {
			if (!Is(text))
				return false;
			position++;
			return true;
		}

		private Token Expect(string text) {
			if (!Is(text))
				throw Unexpected("'" + text + "'");
			return tokens[position++];
		}

		private SyntaxError Unexpected(string expected) {
			return new SyntaxError("expected " + expected + " but found " + Current, Current);
		}

		private bool IsName {
			get { return Current.Kind == Token.Name && !keywords.Contains(Current.Text); }
		}

		private Token Identifier() {
			if (!IsName)
				throw Unexpected("a name");
			return tokens[position++];
		}

		/// <summary>
		/// Looks in the local scope first, so a function parameter hides a global of the same name.
		/// </summary>
		private object Lookup(string name) {
			object symbol = null;
			if (locals == null || !locals.TryGetValue(name, out symbol))
				globals.TryGetValue(name, out symbol);
			return symbol;
		}

		private void NameError(Token name, string expected) {
			// Tells an undeclared name apart from a name declared as another kind of symbol.
			Error(Lookup(name.Text) == null ? "Undeclared name '" + name.Text + "'" : "'" + name.Text + "' is not " + expected, name);
		}

		private bool Declare(Token name, object symbol) {
			// A name declared here while a local scope is set may repeat neither a global nor an
			// earlier local name; on a clash nothing is added and the caller leaves its list
			// unchanged.
			if (globals.ContainsKey(name.Text) || locals != null && locals.ContainsKey(name.Text)) {
				Error("Name '" + name.Text + "' is declared twice", name);
				return false;
			}
			(locals ?? globals).Add(name.Text, symbol);
			return true;
		}

		private bool Declaration() {
			if (Accept("action")) {
				do {
					Token name = Identifier();
					// Storing the name string itself lets later lookups recognise an action by the
					// result being a string.
					if (Declare(name, name.Text))
						Actions.Add(name.Text);
				} while (Accept(","));
				Expect(";");
			} else if (Accept("const")) {
				ValueSymbolType type = Type();
				Token name = Identifier();
				// A constant without an initializer gets a null value.
				Expression value = Accept("=") ? Expr() : null;
				Expect(";");
				var constant = new ConstantSymbol(name.Text, type, value, name.Location);
				if (Declare(name, constant))
					Constants.Add(constant);
			} else if (IsType())
				VariableDeclaration(Variables, Values);
			else if (Accept("function")) {
				ValueSymbolType type = Type();
				Token name = Identifier();
				Expect("(");
				var parameters = new List<NamedParameter>();
				// Parameters go into a fresh scope that becomes the local scope only while the
				// body is parsed; they are not entered through Declare, so they are checked only
				// against each other.
				var scope = new Dictionary<string, object>();
				if (!Is(")")) {
					do {
						ValueSymbolType parameterType = Type();
						Token parameterName = Identifier();
						var parameter = new NamedParameter(parameterName.Text, parameterType);
						if (scope.ContainsKey(parameterName.Text))
							Error("Name '" + parameterName.Text + "' is declared twice", parameterName);
						scope[parameterName.Text] = parameter;
						parameters.Add(parameter);
					} while (Accept(","));
				}
				Expect(")");
				Expect("=");
				var function = new UserDefinedFunctionSymbol(name.Text, type, parameters.ToArray(), null, name.Location);
				// The function is declared in the global scope before its body is parsed, so the
				// body can refer to the function itself.
				bool declared = Declare(name, function);
				locals = scope;
				function.Body = Expr();
				locals = null;
				Expect(";");
				if (declared)
					Functions.Add(function);
			} else if (Accept("property")) {
				Token name = Identifier();
				Expect("=");
				var property = new Property(name.Text, PropertyExpression(), name.Location);
				Expect(";");
				if (Declare(name, property))
					Properties.Add(property);
			} else if (Accept("process")) {
				Token name = Identifier();
				Expect("(");
				Expect(")");
				Expect("{");
				var process = new Process();
				// On a duplicate name the error is reported and the body is still parsed, but
				// GetProcess keeps returning the first declaration.
				Declare(name, process);
				locals = new Dictionary<string, object>();
				// Process-local variables must all come before the behaviour.
				while (IsType())
					VariableDeclaration(process.Locals, process.Values);
				loops = 0;
				process.Body = Behaviour();
				Expect("}");
				locals = null;
			} else
				return false;
			return true;
		}

		private void VariableDeclaration(List<VariableSymbol> variables, List<Expression> values) {
			ValueSymbolType type = Type();
			do {
				Token name = Identifier();
				Expression value = Accept("=") ? Expr() : null;
				var variable = new VariableSymbol(name.Text, type, type is ClockType ? VariableTags.Clock : VariableTags.None, name.Location);
				// Only successfully declared variables are added, together with their initial
				// values, so the two lists stay aligned.
				if (Declare(name, variable)) {
					variables.Add(variable);
					values.Add(value);
				}
			} while (Accept(","));
			Expect(";");
		}

		private bool IsType() {
			return Is("bool") || Is("int") || Is("real") || Is("clock");
		}

		private ValueSymbolType Type() {
			if (Accept("bool"))
				return BooleanType.Instance;
			if (Accept("real"))
				return RealType.Instance;
			if (Accept("clock"))
				return ClockType.Instance;
			if (!Accept("int"))
				throw Unexpected("a type");
			// Plain int is unbounded; int(lo..hi) keeps its bounds as expressions without
			// evaluating them.
			if (!Accept("("))
				return IntegerType.Instance;
			Expression lower = Expr();
			Expect("..");
			Expression upper = Expr();
			Expect(")");
			return new BoundedIntegerType(lower, upper);
		}

		private Node Behaviour() {
			var sequence = new List<Node> { Prefix() };
			while (Accept(";"))
				sequence.Add(Prefix());
			// A Sequence node is built only for two or more parts, located at the first part.
			return sequence.Count == 1 ? sequence[0] : new Node(Kind.Sequence, sequence[0].At) { Children = sequence.ToArray() };
		}

		private Node Prefix() {
			Token at = Current;
			// The guard applies to the next single prefix only, not to the rest of a sequence: in
			// "when(x) a; b" only a is guarded.
			if (Accept("when") || Accept("invariant") || Accept("urgent")) {
				Expression e = new BooleanValue(true, at.Location);
				// urgent may omit its condition and then gets true; when and invariant require one
				// in parentheses.
				if (at.Text != "urgent" || Is("(")) {
					Expect("(");
					e = Expr();
					Expect(")");
				}
				Kind kind = at.Text == "when" ? Kind.When : at.Text == "urgent" ? Kind.Urgent : Kind.Invariant;
				return new Node(kind, at) { Expression = e, Children = new[] { Prefix() } };
			}
			if (Accept("alt") || Accept("do") || Accept("par")) {
				Kind kind = at.Text == "alt" ? Kind.Alt : at.Text == "do" ? Kind.Do : Kind.Par;
				Expect("{");
				var alternatives = new List<Node>();
				// The depth is raised around all alternatives, so break is allowed anywhere inside
				// them, including inside nested alt blocks.
				if (kind == Kind.Do)
					loops++;
				while (Accept("::"))
					alternatives.Add(Behaviour());
				if (kind == Kind.Do)
					loops--;
				// alt and do blocks may have no alternatives, but par needs at least one.
				if (kind == Kind.Par && alternatives.Count == 0)
					throw Unexpected("'::'");
				Expect("}");
				return new Node(kind, at) { Children = alternatives.ToArray() };
			}
			if (Accept("restrict"))
				return new Node(Kind.Restrict, at) { Labels = Labels(), Children = new[] { Prefix() } };
			if (Accept("relabel")) {
				string[] labels = Labels();
				Token by = Expect("by");
				string[] targets = Labels();
				if (targets.Length != labels.Length)
					throw new SyntaxError("relabel needs as many new labels as old ones", by);
				return new Node(Kind.Relabel, at) { Labels = labels, Targets = targets, Children = new[] { Prefix() } };
			}
			if (Accept("stop"))
				return new Node(Kind.Stop, at);
			if (Accept("break")) {
				if (loops == 0)
					throw new SyntaxError("'break' outside of a do loop", at);
				return new Node(Kind.Break, at);
			}
			if (Accept("(")) {
				Node behaviour = Behaviour();
				Expect(")");
				return behaviour;
			}
			// tau, or an assignment block with no action name, gives an action whose Name is null.
			if (Accept("tau") || Is("{="))
				return Action(null, at);
			if (!IsName)
				throw Unexpected("a behaviour");
			position++;
			// A name followed by "()" is a process call, checked later in Finish; any other name
			// must be a declared action, and the action node is built even when it is not.
			if (Accept("(")) {
				Expect(")");
				calls.Add(at);
				return new Node(Kind.Call, at) { Name = at.Text };
			}
			if (!(Lookup(at.Text) is string))
				NameError(at, "an action");
			return Action(at.Text, at);
		}

		private Node Action(string name, Token at) {
			if (!Accept("palt"))
				return new Node(Kind.Action, at) { Name = name, Assignments = new[] { Is("{=") ? Assignments() : none } };
			Expect("{");
			var weights = new List<Expression>();
			var assignments = new List<Assignment[]>();
			var branches = new List<Node>();
			do {
				Expect(":");
				weights.Add(Expr());
				Expect(":");
				assignments.Add(Is("{=") ? Assignments() : none);
				// A branch has a continuation unless the next token starts another branch or
				// closes the palt; the do-while reads at least one branch.
				branches.Add(Is(":") || Is("}") ? null : Behaviour());
			} while (!Accept("}"));
			return new Node(Kind.Palt, at) { Name = name, Weights = weights.ToArray(), Assignments = assignments.ToArray(), Children = branches.ToArray() };
		}

		private string[] Labels() {
			Expect("{");
			var labels = new List<string>();
			do {
				Token name = Identifier();
				if (!(Lookup(name.Text) is string))
					NameError(name, "an action");
				labels.Add(name.Text);
			} while (Accept(","));
			Expect("}");
			return labels.ToArray();
		}

		private Assignment[] Assignments() {
			Expect("{=");
			var assignments = new List<Assignment>();
			if (!Is("=}")) {
				do {
					Token name = Identifier();
					var variable = Lookup(name.Text) as VariableSymbol;
					if (variable == null)
						NameError(name, "a variable");
					Expect("=");
					Expression value = Expr();
					// For an unknown variable the value is still parsed so that the token position
					// stays right, but no assignment is recorded.
					if (variable != null)
						assignments.Add(new Assignment(new VariableReference(variable, name.Location), value, name.Location));
				} while (Accept(","));
			}
			Expect("=}");
			return assignments.ToArray();
		}

		private Expression PropertyExpression() {
			Token at = Current, next = Peek(1);
			// A and E are names rather than keywords, so the token kind and the following "[]" or
			// "<>" decide whether this is a path quantifier.
			if ((at.Text == "A" || at.Text == "E") && at.Kind == Token.Name && next.Kind == Token.Symbol && (next.Text == "[]" || next.Text == "<>")) {
				position += 2;
				Expression path = next.Text == "[]" ? (Expression)new Always(Expr(), next.Location) : new Eventually(Expr(), next.Location);
				return at.Text == "A" ? (Expression)new ForAllPaths(path, at.Location) : new ExistsPath(path, at.Location);
			}
			if ((at.Text == "Pmin" || at.Text == "Pmax") && at.Kind == Token.Name && next.Text == "(") {
				position += 2;
				Token operatorToken = Current;
				Expression path;
				if (Accept("<>"))
					path = new Eventually(Expr(), operatorToken.Location);
				else if (Accept("[]"))
					path = new Always(Expr(), operatorToken.Location);
				else {
					Expression left = Expr();
					operatorToken = Current;
					// The until operator U is a name token, so it is matched by text after the
					// left operand.
					if (!IsName || operatorToken.Text != "U")
						throw Unexpected("'U'");
					position++;
					path = new Until(left, Expr(), operatorToken.Location);
				}
				Expect(")");
				return new ProbabilityValue(at.Text == "Pmax", path, at.Location);
			}
			throw Unexpected("a property");
		}

		private Expression Expr() {
			Expression condition = Binary(0);
			Token at = Current;
			if (!Accept("?"))
				return condition;
			// Both branches are full expressions, so conditionals nest to the right: a ? b : c ? d
			// : e parses as a ? b : (c ? d : e).
			Expression then = Expr();
			Expect(":");
			return new Conditional(condition, then, Expr(), at.Location);
		}

		private Expression Binary(int level) {
			if (level == levels.Length)
				return Unary();
			Expression left = Binary(level + 1);
			while (Current.Kind == Token.Symbol && levels[level].Contains(Current.Text)) {
				Token op = tokens[position++];
				left = Operator(op.Text, left, Binary(level + 1), op.Location);
			}
			return left;
		}

		private static Expression Operator(string op, Expression l, Expression r, ILocation at) {
			switch (op) {
				case "||": return new BooleanOr(l, r, at);
				case "&&": return new BooleanAnd(l, r, at);
				case "==": return new Equal(l, r, at);
				case "!=": return new NotEqual(l, r, at);
				case "<": return new LessThan(l, r, at);
				case "<=": return new LessThanOrEqual(l, r, at);
				case ">": return new GreaterThan(l, r, at);
				case ">=": return new GreaterThanOrEqual(l, r, at);
				case "+": return new Addition(l, r, at);
				case "-": return new Subtraction(l, r, at);
				case "*": return new Multiplication(l, r, at);
				case "/": return new Division(l, r, at);
				// "%" is the only operator in the levels table that has no case of its own.
				default: return new Modulo(l, r, at);
			}
		}

		private Expression Unary() {
			Token at = Current;
			// Unary operators bind tighter than every binary level and nest, so "- - x" gives two
			// negations.
			if (Accept("-"))
				return new Negation(Unary(), at.Location);
			if (Accept("!"))
				return new BooleanNot(Unary(), at.Location);
			return Primary();
		}

		private Expression Primary() {
			Token at = Current;
			if (at.Kind == Token.Number) {
				position++;
				return new NumericValue(Number(at), at.Location);
			}
			if (Accept("true") || Accept("false"))
				return new BooleanValue(at.Text == "true", at.Location);
			if (Accept("(")) {
				Expression e = Expr();
				Expect(")");
				return e;
			}
			if (!IsName)
				throw Unexpected("an expression");
			position++;
			object symbol = Lookup(at.Text);
			if (Accept("(")) {
				var arguments = new List<Expression>();
				if (!Is(")")) {
					do arguments.Add(Expr());
					while (Accept(","));
				}
				Expect(")");
				FunctionSymbol function;
				Distribution distribution;
				// A declared function comes first; built-ins and sampling from a distribution (a
				// case-sensitive name of the Distribution enum) are tried only for undeclared
				// names.
				if (symbol is UserDefinedFunctionSymbol)
					return new FunctionCall((FunctionSymbol)symbol, arguments.ToArray(), at.Location);
				if (symbol == null && builtins.TryGetValue(at.Text, out function))
					return new FunctionCall(function, arguments.ToArray(), at.Location);
				if (symbol == null && Enum.TryParse(at.Text, out distribution))
					return new SamplingExpression(distribution, arguments.ToArray(), at.Location);
				NameError(at, "a function");
			} else if (symbol is ConstantSymbol)
				return new ConstantReference((ConstantSymbol)symbol, at.Location);
			else if (symbol is VariableSymbol)
				return new VariableReference((VariableSymbol)symbol, at.Location);
			else if (symbol is NamedParameter)
				return new ParameterReference((NamedParameter)symbol, at.Location);
			else if (symbol == null && at.Text == "time")
				return new VariableReference(VariableSymbol.GlobalTime, at.Location);
			else if (symbol == null && at.Text == "deadlock")
				return new DeadlockStatePredicate(at.Location);
			else
				NameError(at, "a value");
			// Reached only after a reported name error so that parsing can go on; the error count
			// then makes Finish return false.
			return new NumericValue(0, at.Location);
		}

		private static Rational Number(Token number) {
			// The value is all digits without the dot over 10 to the number of fraction digits;
			// for example "2.50" gives 250 over 100, and "7" gives 7 over 1.
			int dot = number.Text.IndexOf('.');
			string digits = number.Text.Replace(".", "");
			long value;
			// At most 18 digits keeps the value within a long, and with at least one digit before
			// the dot the denominator is at most 10^17, which Math.Pow returns exactly.
			if (digits.Length > 18 || !long.TryParse(digits, out value))
				throw new SyntaxError("number " + number + " is too large", number);
			return new Rational(value, (long)Math.Pow(10, dot < 0 ? 0 : digits.Length - dot));
		}
	}
}
