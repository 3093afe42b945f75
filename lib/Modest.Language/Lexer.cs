/*
 * Turns the text of a model file into a flat list of tokens that always ends with an End token,
 * giving each token a 1-based line and column in the document. Lex alternates between skipping
 * white space and comments and reading one token, which it classifies as a name, a number or a
 * symbol. An unclosed block comment or a character that starts no symbol throws a SyntaxError,
 * which the parser catches to end the parsing of that file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Modularity;

namespace Modest.Language {
	/// <summary>
	/// A token of a model file: a symbol, a name (keywords included), a number or the end of the file.
	/// </summary>
	internal sealed class Token {
		public const int Symbol = 0, Name = 1, Number = 2, End = 3;

		public Token(int kind, string text, IDocument document, int line, int column) {
			Kind = kind;
			Text = text;
			Location = new DocumentLocation(document, line, column);
		}

		public int Kind { get; private set; }
		public string Text { get; private set; }
		public DocumentLocation Location { get; private set; }

		public override string ToString() {
			return Kind == End ? "end of file" : "'" + Text + "'";
		}
	}

	/// <summary>
	/// A syntax error; it ends the parsing of its file.
	/// </summary>
	internal sealed class SyntaxError : Exception {
		public SyntaxError(string message, Token at)
			: base(message) {
			At = at;
		}

		public Token At { get; private set; }
	}

	/// <summary>
	/// Splits a model file into tokens, skipping white space and <c>//</c> and <c>/* */</c> comments.
	/// </summary>
	internal static class Lexer {
		/// <summary>
		/// The scan takes the first entry that matches, so every two-character symbol comes before
		/// its one-character prefix; otherwise "&lt;=" would lex as "&lt;" and "=", and "{=" as "{"
		/// and "=".
		/// </summary>
		private static readonly string[] symbols = { "{=", "=}", "::", "..", "||", "&&", "==", "!=", "<=", ">=", "<>", "[]",
			"?", ":", ";", ",", "(", ")", "{", "}", "<", ">", "+", "-", "*", "/", "%", "!", "=" };

		public static List<Token> Lex(string text, IDocument document) {
			var tokens = new List<Token>();
			int i = 0, line = 1, lineStart = 0;
			while (true) {
				while (i < text.Length) {
					if (text[i] == '\n') {
						line++;
						// lineStart is the index just after the newline, so column = i - lineStart
						// + 1 is 1 for the first character of a line.
						lineStart = ++i;
					} else if (Char.IsWhiteSpace(text[i]))
						i++;
					else if (String.CompareOrdinal(text, i, "//", 0, 2) == 0)
						while (i < text.Length && text[i] != '\n') i++;
					else if (String.CompareOrdinal(text, i, "/*", 0, 2) == 0) {
						int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
						if (end < 0)
							throw new SyntaxError("unterminated comment", new Token(Token.Symbol, "/*", document, line, i - lineStart + 1));
						for (; i < end + 2; i++)
							if (text[i] == '\n') {
								line++;
								lineStart = i + 1;
							}
					} else
						break;
				}
				int start = i, column = i - lineStart + 1, kind = Token.Symbol;
				// When only white space and comments remain, the End token takes the position just
				// after them.
				if (i == text.Length) {
					tokens.Add(new Token(Token.End, "", document, line, column));
					return tokens;
				}
				if (Char.IsLetter(text[i]) || text[i] == '_') {
					while (i < text.Length && (Char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
					kind = Token.Name;
				} else if (Char.IsDigit(text[i])) {
					while (i < text.Length && Char.IsDigit(text[i])) i++;
					// A fraction is read only when a digit follows the dot, so "1..5" lexes as 1,
					// "..", 5, which bounded integer types such as int(1..5) rely on.
					if (i + 1 < text.Length && text[i] == '.' && Char.IsDigit(text[i + 1]))
						for (i++; i < text.Length && Char.IsDigit(text[i]); i++) { }
					kind = Token.Number;
				} else {
					string symbol = symbols.FirstOrDefault(s => String.CompareOrdinal(text, i, s, 0, s.Length) == 0);
					if (symbol == null)
						throw new SyntaxError("unexpected character '" + text[i] + "'", new Token(Token.Symbol, text[i].ToString(), document, line, column));
					i += symbol.Length;
				}
				tokens.Add(new Token(kind, text.Substring(start, i - start), document, line, column));
			}
		}
	}
}
