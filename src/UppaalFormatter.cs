/*
 * Writes Modest expressions, assignments and declarations as UPPAAL-style model text. Every
 * identifier is drawn from one name set built in the constructor, where each category gets a
 * sanitizing replacement and is then mapped onto the object category. The public Format overloads
 * reject a caller-supplied name set and always pass this internal one, so names stay consistent
 * across calls. Declaration helpers are built from FormatTypeReference and the private
 * FormatVariableDeclaration. The overridden visitors rewrite constructs into this syntax: min and
 * max become the <? and >? operators, location constants become numbers, casts disappear, and
 * compound assignments become element-wise ones.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Executables.Mctau
{
    public sealed class UppaalFormatter : ExpressionFormatter
    {
        /// <summary>
        /// Constants listed here are printed as their number instead of their name; the caller's
        /// dictionary is held by reference.
        /// </summary>
        private IDictionary<ConstantSymbol, int> locationNumbers;
        /// <summary>
        /// The one pool from which every identifier written by this formatter is named.
        /// </summary>
        private UniqueNameSet names;

        /// <summary>
        /// Categories are registered here, before any Format call can ask the pool for a name.
        /// </summary>
        internal UppaalFormatter(IDictionary<ConstantSymbol, int> locationNumbers)
        {
            this.locationNumbers = locationNumbers;
            this.names = new UniqueNameSet(null, "_", "");
            AssertUniqueNames(names);
        }

        /// <summary>
        /// A non-null names argument throws InvalidOperationException, so every expression is named
        /// from the internal pool and the same symbol keeps the same identifier across calls.
        /// </summary>
        public override void Format(Expression element, ITextStream stream, UniqueNameSet names = null)
        {
            if (names != null)
                throw new InvalidOperationException();

            base.Format(element, stream, this.names);
        }

        public override void Format(Assignment element, ITextStream stream, UniqueNameSet names = null)
        {
            if (names != null)
                throw new InvalidOperationException();

            base.Format(element, stream, this.names);
        }

        /// <summary>
        /// Registers values, functions, structure types and edge labels with Replacement as their
        /// naming function before the base class adds its own categories.
        /// </summary>
        protected override void AssertUniqueNames(UniqueNameSet names)
        {
            names.AssertCategory(typeof(ValueSymbol), o => Replacement(o.ToString()));
            names.AssertCategory(typeof(FunctionSymbol), o => Replacement(o.ToString()));
            names.AssertCategory(typeof(StructureType), o => Replacement(o.ToString()));
            names.AssertCategory(typeof(EdgeLabel), o => Replacement(o.ToString()));
            base.AssertUniqueNames(names);

            // Every registered category, including those the base added, is mapped to object; the
            // categories are copied to an array first so the loop does not enumerate a collection
            // it may change.
            foreach (object category in names.Categories.ToArray())
                names.MapCategoryTo(category, typeof(object));
        }

        /// <summary>
        /// Turns any name into an identifier of ASCII letters, digits and underscores. Leading and
        /// trailing spaces and underscores are trimmed, spaces and control characters inside become
        /// '_', and every other character becomes 'u' plus its hexadecimal code. For example " x-1
        /// " becomes "xu2D1", since '-' is 0x2D.
        /// </summary>
        private static string Replacement(string name)
        {
            StringBuilder identifier = new StringBuilder();
            string withoutSpaces = name.Trim(' ', '_');
            for (int i = 0; i < withoutSpaces.Length; i++)
            {
                char c = withoutSpaces[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
                {
                    identifier.Append(c);
                }
                else if (c <= ' ')
                {
                    identifier.Append('_');
                }
                else
                {
                    identifier.Append(string.Format("u{0:X}", (int)c));
                }
            }
            // An empty result or one starting with a digit gets "var_" in front, so "2b" becomes
            // "var_2b" and an empty name becomes "var_".
            if (identifier.Length == 0 || (identifier[0] >= '0' && identifier[0] <= '9'))
            {
                identifier.Insert(0, "var_");
            }
            return identifier.ToString();
        }

        /// <summary>
        /// Member names are written as given rather than through the pool, while the closing type
        /// name comes from the pool.
        /// </summary>
        public void FormatStructDeclaration(StructureType type, ITextStream stream)
        {
            stream.WriteLine("typedef struct {");
            foreach (NamedMember m in type.Members)
            {
                stream.Write("\t");
                FormatVariableDeclaration(m.Type, m.Name, false, stream);
                stream.WriteLine(";");
            }
            stream.Write("} ").Write(names.GetName(typeof(StructureType), type)).WriteLine(";");
        }

        /// <summary>
        /// A clock is never written with an initial value: one with an initializer takes the else
        /// branch and is declared with type clock only.
        /// </summary>
        public void FormatVariableDeclaration(VariableSymbol variable, Expression initialValue, ITextStream stream)
        {
            if (initialValue != null && (variable.Tag & VariableTags.Clock) == 0)
            {
                FormatVariableDeclaration(variable.Type, names.GetName(typeof(ValueSymbol), variable), false, stream);
                stream.Write(" = ");
                Format(initialValue, stream);
            }
            else
            {
                FormatVariableDeclaration(variable.Type, names.GetName(typeof(ValueSymbol), variable), (variable.Tag & VariableTags.Clock) != 0, stream);
            }
            stream.WriteLine(";");
        }

        /// <summary>
        /// A constant's own value is used when present; otherwise the experiment must supply one
        /// whose runtime type matches the constant's type, or an ErrorException is raised.
        /// </summary>
        public void FormatConstantDeclaration(ConstantSymbol constant, IExperiment experiment, ITextStream stream)
        {
            stream.Write("const").Write(' ');
            FormatVariableDeclaration(constant.Type, names.GetName(typeof(ValueSymbol), constant), false, stream);
            stream.Write(" = ");
            if (constant.Value != null)
            {
                Format(constant.Value, stream);
            }
            else
            {
                // Only Boolean and integer constants can take their value from the experiment; any
                // other type reaches the InvalidOperationException below.
                TypedValue value = experiment[constant.Name];
                if (value == TypedValue.Empty)
                {
                    throw new ErrorException(string.Empty, "Experiment does not specify a value for parameter '" + constant.Name + "'", constant.Location);
                }
                if (BooleanType.Instance.IsAssignableFrom(constant.Type))
                {
                    if (!typeof(bool).IsAssignableFrom(value.Type.Type))
                        throw new ErrorException(string.Empty, "The value given for parameter '" + constant.Name + "' has incompatible type", constant.Location);
                    stream.Write((bool)value.Value ? "true" : "false");
                }
                else if (IntegerType.Instance.IsAssignableFrom(constant.Type))
                {
                    if (!typeof(long).IsAssignableFrom(value.Type.Type))
                        throw new ErrorException(string.Empty, "The value given for parameter '" + constant.Name + "' has incompatible type", constant.Location);
                    // Invariant culture keeps the number free of culture-specific formatting in
                    // the model text.
                    stream.Write(((long)value.Value).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            stream.WriteLine(";");
        }

        /// <summary>
        /// The body is a single expression written as a return statement; parameter names are
        /// written as given, not through the pool.
        /// </summary>
        public void FormatFunctionDeclaration(UserDefinedFunctionSymbol function, ITextStream stream)
        {
            FormatTypeReference(function.Type, stream);
            stream.Write(' ').Write(names.GetName(typeof(FunctionSymbol), function)).Write("(");
            for (int i = 0; i < function.Parameters.Length; i++)
            {
                if (i > 0)
                    stream.Write(", ");
                FormatTypeReference(function.Parameters[i].Type, stream);
                stream.Write(' ').Write(function.Parameters[i].Name);
            }
            stream.Write(") { return ");
            Format(function.Body, stream);
            stream.Write(";");
            stream.WriteLine(" }");
        }

        /// <summary>
        /// A null type stands for a clock. For arrays only the element type is written here,
        /// because FormatVariableDeclaration places the length after the identifier. Bounded
        /// integers are written as int[lower, upper] with each bound optimized first, structure
        /// types by their pooled name, and anything else by its ToString text.
        /// </summary>
        private void FormatTypeReference(ValueSymbolType type, ITextStream stream)
        {
            ValueSymbolType elementType = type is FixedSizeArrayType ? (type as FixedSizeArrayType).ElementType : type;

            if (type == null)
            {
                stream.Write("clock");
            }
            else if (elementType is BoundedIntegerType)
            {
                stream.Write("int").Write('[');
                Format(((elementType as BoundedIntegerType).LowerBound).Optimize(), stream);
                stream.Write(", ");
                Format(((elementType as BoundedIntegerType).UpperBound).Optimize(), stream);
                stream.Write(']');
            }
            else if (elementType is StructureType)
            {
                stream.Write(names.GetName(typeof(StructureType), elementType));
            }
            else
            {
                stream.Write(elementType.ToString());
            }
        }

        /// <summary>
        /// isClock substitutes null for the type, which FormatTypeReference writes as clock; an
        /// array of 4 integers bounded by 0 and 9 named a becomes "int[0, 9] a[4]".
        /// </summary>
        private void FormatVariableDeclaration(ValueSymbolType type, string identifier, bool isClock, ITextStream stream)
        {
            FormatTypeReference(isClock ? null : type, stream);
            stream.Write(' ').Write(identifier);
            if (type is FixedSizeArrayType)
            {
                stream.Write("[");
                Format((type as FixedSizeArrayType).Length, stream);
                stream.Write("]");
            }
        }

        /// <summary>
        /// Array and structure literals on the right are split into one assignment per element,
        /// joined by ", ", recursing into nested literals; assigning [1, 2] to a writes two
        /// assignments, to a at index 0 and at index 1.
        /// </summary>
        protected override void VisitAssignment(Assignment element, FormatterState state)
        {
            if (element.Right is ArrayValue)
            {
                ArrayValue array = element.Right as ArrayValue;
                for (int i = 0; i < array.Elements.Length; i++)
                {
                    if (i > 0)
                        state.Stream.Write(", ");
                    VisitAssignment(new Assignment(new ArrayAccess(element.Left as LValue, new NumericValue(i, element.Location), element.Left.Location), array.Elements[i], array.Location), state);
                }
            }
            else if (element.Right is StructureValue)
            {
                StructureValue structure = element.Right as StructureValue;
                for (int i = 0; i < structure.Members.Length; i++)
                {
                    if (i > 0)
                        state.Stream.Write(", ");
                    VisitAssignment(new Assignment(new StructureAccess(element.Left as LValue, structure.Members[i], element.Left.Location), structure.Values[i], structure.Location), state);
                }
            }
            else
            {
                Dispatch(element.Left, state);
                state.Stream.Write(" = ");
                Dispatch(element.Right, state);
            }
        }
        /// <summary>
        /// Integer casts are dropped, so only the inner expression is written.
        /// </summary>
        protected override void Visit(IntegerCast element, FormatterState state)
        {
            Dispatch(element.Expression, state);
        }

        /// <summary>
        /// Constants present in locationNumbers stand for locations and print as their number;
        /// every other constant uses its pooled name.
        /// </summary>
        protected override void Visit(ConstantReference element, FormatterState state)
        {
            if (locationNumbers.ContainsKey(element.Constant))
                state.Stream.Write(locationNumbers[element.Constant].ToString(CultureInfo.InvariantCulture));
            else
                state.Stream.Write(names.GetName(typeof(ValueSymbol), element.Constant));
        }

        /// <summary>
        /// An existential path over Always or Eventually is written as 'E' followed by the inner
        /// operator's text and its operand in parentheses; other path formulas are left to the base
        /// formatter.
        /// </summary>
        protected override void Visit(ExistsPath element, FormatterState state)
        {
            if (element.Expression is Always || element.Expression is Eventually)
            {
                state.Stream.Write('E').Write(element.Expression.ToString());
                state.Stream.Write('(');
                Dispatch((element.Expression as UnaryOperator).Expression, state);
                state.Stream.Write(')');
            }
            else
                base.Visit(element, state);
        }

        /// <summary>
        /// Same as the existential case, with 'A' as the path prefix.
        /// </summary>
        protected override void Visit(ForAllPaths element, FormatterState state)
        {
            if (element.Expression is Always || element.Expression is Eventually)
            {
                state.Stream.Write('A').Write(element.Expression.ToString());
                state.Stream.Write('(');
                Dispatch((element.Expression as UnaryOperator).Expression, state);
                state.Stream.Write(')');
            }
            else
                base.Visit(element, state);
        }

        /// <summary>
        /// Min, Max and Pow read only their first two parameters: min and max become parenthesized
        /// &lt;? and &gt;? operators and pow becomes an ipow call. Every other function is written
        /// by its pooled name followed by its full argument list.
        /// </summary>
        protected override void Visit(FunctionCall element, FormatterState state)
        {
            if (element.Function == FunctionSymbol.Min)
            {
                state.Stream.Write('(');
                Dispatch(element.Parameters[0], state);
                state.Stream.Write(" <? ");
                Dispatch(element.Parameters[1], state);
                state.Stream.Write(')');
            }
            else if (element.Function == FunctionSymbol.Max)
            {
                state.Stream.Write('(');
                Dispatch(element.Parameters[0], state);
                state.Stream.Write(" >? ");
                Dispatch(element.Parameters[1], state);
                state.Stream.Write(')');
            }
            else if (element.Function == FunctionSymbol.Pow)
            {
                state.Stream.Write("ipow(");
                Dispatch(element.Parameters[0], state);
                state.Stream.Write(", ");
                Dispatch(element.Parameters[1], state);
                state.Stream.Write(')');
            }
            else
            {
                state.Stream.Write(names.GetName(typeof(FunctionSymbol), element.Function)).Write('(');
                // A separator goes before every parameter except the first.
                bool afterFirst = false;
                foreach (Expression e in element.Parameters)
                {
                    if (afterFirst)
                        state.Stream.Write(", ");
                    else
                        afterFirst = true;
                    Dispatch(e, state);
                }
                state.Stream.Write(")");
            }
        }

        /// <summary>
        /// Writes every member of the structure type in declaration order, not in the order the
        /// literal lists them. A member the literal omits gets its type's default initial value,
        /// and an omitted member of non-atomic type throws NotImplementedException. For a type with
        /// members x and y and a literal giving only y = 3, the output is "{ " plus the default of
        /// x, then ", 3 }".
        /// </summary>
        protected override void Visit(StructureValue element, FormatterState state)
        {
            state.Stream.Write("{ ");
            for (int i = 0; i < (element.Type as StructureType).Members.Length; i++)
            {
                if (i > 0)
                    state.Stream.Write(", ");

                // The position of this member within the literal, or -1 when the literal leaves it
                // out.
                int initGiven = Array.IndexOf(element.Members, (element.Type as StructureType).Members[i]);
                if (initGiven >= 0)
                {
                    Dispatch(element.Values[initGiven], state);
                }
                else
                {
                    if ((element.Type as StructureType).Members[i].Type is AtomicType)
                        Dispatch((element.Type as StructureType).Members[i].Type.GetDefaultInitialValue(element.Location), state);
                    else
                        throw new NotImplementedException();
                }
            }
            state.Stream.Write(" }");
        }
    }
}
