using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Modest.Expressions {
	/// <summary>A sink for text.</summary>
	public interface ITextStream {
		ITextStream Write(string text);
		ITextStream Write(char character);
		ITextStream WriteLine(string text);
	}

	/// <summary>An <see cref="ITextStream"/> that appends to a <see cref="StringBuilder"/>.</summary>
	public sealed class StringBuilderTextStream : ITextStream {
		private readonly StringBuilder builder;

		public StringBuilderTextStream(StringBuilder builder) {
			if (builder == null) throw new ArgumentNullException("builder");
			this.builder = builder;
		}

		public ITextStream Write(string text) {
			builder.Append(text);
			return this;
		}

		public ITextStream Write(char character) {
			builder.Append(character);
			return this;
		}

		public ITextStream WriteLine(string text) {
			builder.Append(text).Append(Environment.NewLine);
			return this;
		}
	}

	/// <summary>
	/// Gives objects unique names. Each category (e.g. <c>typeof(ValueSymbol)</c>) has a generator that proposes
	/// a name; categories mapped to the same target share one name space. The same object always gets the same name;
	/// a name already taken gets the separator and a counter appended (<c>x</c>, <c>x_1</c>, …).
	/// </summary>
	public sealed class UniqueNameSet {
		private readonly Dictionary<object, Func<object, string>> generators = new Dictionary<object, Func<object, string>>();
		private readonly Dictionary<object, object> targets = new Dictionary<object, object>();
		private readonly Dictionary<object, Dictionary<object, string>> names = new Dictionary<object, Dictionary<object, string>>();
		private readonly Dictionary<object, HashSet<string>> taken = new Dictionary<object, HashSet<string>>();
		private readonly HashSet<string> reserved;
		private readonly string separator, suffix;

		/// <param name="reservedNames">Names no object may get (may be null).</param>
		/// <param name="separator">Put between a proposed name and the counter.</param>
		/// <param name="suffix">Put after the counter.</param>
		public UniqueNameSet(IEnumerable<string> reservedNames, string separator, string suffix) {
			reserved = new HashSet<string>(reservedNames ?? Enumerable.Empty<string>());
			this.separator = separator ?? "_";
			this.suffix = suffix ?? "";
		}

		/// <summary>The categories, in the order they were asserted.</summary>
		public IEnumerable<object> Categories {
			get { return generators.Keys; }
		}

		/// <summary>Adds a category with its name generator, unless it exists already.</summary>
		public void AssertCategory(object category, Func<object, string> nameGenerator) {
			if (!generators.ContainsKey(category))
				generators.Add(category, nameGenerator);
		}

		/// <summary>Makes <paramref name="category"/> use the name space of <paramref name="target"/>.</summary>
		public void MapCategoryTo(object category, object target) {
			targets[category] = target;
		}

		public string GetName(object category, object item) {
			object space = category;
			for (int i = 0; targets.ContainsKey(space) && !Equals(targets[space], space) && i < 32; i++)
				space = targets[space];
			Dictionary<object, string> spaceNames;
			if (!names.TryGetValue(space, out spaceNames)) {
				names.Add(space, spaceNames = new Dictionary<object, string>());
				taken.Add(space, new HashSet<string>(reserved));
			}
			string name;
			if (spaceNames.TryGetValue(item, out name))
				return name;
			Func<object, string> generator;
			string proposal = generators.TryGetValue(category, out generator) ? generator(item) : item.ToString();
			name = proposal;
			for (int k = 1; taken[space].Contains(name); k++)
				name = proposal + separator + k + suffix;
			taken[space].Add(name);
			spaceNames.Add(item, name);
			return name;
		}
	}
}
