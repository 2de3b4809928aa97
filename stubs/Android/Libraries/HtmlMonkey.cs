// Stands in for SoftCircuits.HtmlMonkey (HTML parsing and CSS selectors): the members the HTML booru handlers call,
// as a thin layer over AngleSharp, which does the parsing and the selector matching.
using System.Text.RegularExpressions;
using AngleSharp.Css.Dom;
using AngleSharp.Css.Parser;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace SoftCircuits.HtmlMonkey
{
	/// <summary>
	/// A parsed HTML document.
	/// </summary>
	public class HtmlDocument
	{
		/// <summary>
		/// The top-level nodes of the document.
		/// </summary>
		public HtmlNodeCollection RootNodes { get; }

		private HtmlDocument(IDocument document)
		{
			RootNodes = new HtmlNodeCollection(document.ChildNodes);
		}

		/// <summary>
		/// Parses an HTML string.
		/// </summary>
		public static HtmlDocument FromHtml(string html) => new HtmlDocument(new HtmlParser().ParseDocument(html ?? string.Empty));
	}

	/// <summary>
	/// A node of a document.
	/// </summary>
	public abstract class HtmlNode
	{
		/// <summary>
		/// The parser's node this one wraps.
		/// </summary>
		internal INode Node { get; }

		internal HtmlNode(INode node)
		{
			Node = node;
		}

		/// <summary>
		/// The decoded text of this node and its descendants.
		/// </summary>
		public virtual string Text => Node.TextContent;

		/// <summary>
		/// The markup inside this node.
		/// </summary>
		public virtual string InnerHtml => string.Empty;

		internal static HtmlNode Wrap(INode node) => node is IElement element ? new HtmlElementNode(element) : new HtmlTextNode(node);
	}

	/// <summary>
	/// A text (or other non-element) node.
	/// </summary>
	public class HtmlTextNode : HtmlNode
	{
		internal HtmlTextNode(INode node) : base(node) { }
	}

	/// <summary>
	/// An element node with its attributes and children.
	/// </summary>
	public class HtmlElementNode : HtmlNode
	{
		internal IElement Element => (IElement)Node;

		internal HtmlElementNode(IElement element) : base(element) { }

		/// <summary>
		/// The element's tag name, lower case.
		/// </summary>

		/// <summary>
		/// The element's attributes.
		/// </summary>
		public HtmlAttributeCollection Attributes => new HtmlAttributeCollection(Element);

		/// <summary>
		/// The element's child nodes, text nodes included.
		/// </summary>
		public HtmlNodeCollection Children => new HtmlNodeCollection(Element.ChildNodes);

		/// <inheritdoc/>
		public override string Text => Element.TextContent;

		/// <inheritdoc/>
		public override string InnerHtml => Element.InnerHtml;
	}

	/// <summary>
	/// A list of nodes.
	/// </summary>
	public class HtmlNodeCollection : List<HtmlNode>
	{
		internal HtmlNodeCollection(IEnumerable<INode> nodes) : base(nodes.Select(HtmlNode.Wrap)) { }
	}

	/// <summary>
	/// One attribute of an element.
	/// </summary>
	public class HtmlAttribute
	{
		/// <summary>
		/// The attribute's name.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// The attribute's value.
		/// </summary>
		public string Value { get; }

		internal HtmlAttribute(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}

	/// <summary>
	/// The attributes of an element, looked up by name without regard to case.
	/// </summary>
	public class HtmlAttributeCollection : IEnumerable<HtmlAttribute>
	{
		private readonly IElement _element;

		internal HtmlAttributeCollection(IElement element)
		{
			_element = element;
		}

		/// <summary>
		/// The number of attributes.
		/// </summary>
		public int Count => _element.Attributes.Length;

		/// <summary>
		/// Gets the attribute of that name; false (and null) when the element has none.
		/// </summary>
		public bool TryGetValue(string name, out HtmlAttribute value)
		{
			IAttr attr = _element.Attributes.GetNamedItem(name?.ToLowerInvariant() ?? string.Empty);
			value = attr == null ? null : new HtmlAttribute(attr.Name, attr.Value);
			return value != null;
		}

		/// <inheritdoc/>
		public IEnumerator<HtmlAttribute> GetEnumerator() => _element.Attributes.Select(a => new HtmlAttribute(a.Name, a.Value)).GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// One CSS selector (a comma-separated group), with HtmlMonkey's regex attribute test <c>[name:="regex"]</c>.
	/// </summary>
	public class Selector
	{
		// HtmlMonkey's ":=" operator is unknown to CSS: each one is matched as [name] by the CSS
		// selector, and its regex is then tested on the matched element's attribute.
		private static readonly Regex RegexAttribute = new Regex("\\[\\s*([\\w-]+)\\s*:=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\]]*))\\s*\\]");

		private readonly ISelector _css;
		private readonly List<(string Name, Regex Pattern)> _regexTests = new();

		private Selector(string text)
		{
			string css = RegexAttribute.Replace(text, m =>
			{
				string pattern = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value.Trim();
				_regexTests.Add((m.Groups[1].Value, new Regex(pattern, RegexOptions.IgnoreCase)));
				return "[" + m.Groups[1].Value + "]";
			});
			_css = new CssSelectorParser().ParseSelector(css) ?? throw new FormatException($"Invalid selector: {text}");
		}

		/// <summary>
		/// Parses selector text into its comma-separated selectors.
		/// </summary>
		public static SelectorCollection ParseSelector(string selectorText)
		{
			SelectorCollection selectors = new SelectorCollection();
			foreach (string part in SplitGroups(selectorText ?? string.Empty))
			{
				selectors.Add(new Selector(part));
			}
			return selectors;
		}

		internal bool IsMatch(IElement element) =>
			_css.Match(element) && _regexTests.All(t => element.GetAttribute(t.Name) is string v && t.Pattern.IsMatch(v));

		private static IEnumerable<string> SplitGroups(string text)
		{
			int depth = 0, start = 0;
			char quote = '\0';
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (quote != '\0') { if (c == quote) quote = '\0'; }
				else if (c == '"' || c == '\'') quote = c;
				else if (c == '[' || c == '(') depth++;
				else if (c == ']' || c == ')') depth--;
				else if (c == ',' && depth == 0) { yield return text[start..i].Trim(); start = i + 1; }
			}
			if (text[start..].Trim().Length > 0)
			{
				yield return text[start..].Trim();
			}
		}
	}

	/// <summary>
	/// The selectors of one selector text; finds the elements matching any of them.
	/// </summary>
	public class SelectorCollection : List<Selector>
	{
		/// <summary>
		/// Finds the matching elements in a node and its descendants, in document order.
		/// </summary>
		public IEnumerable<HtmlElementNode> Find(HtmlNode node) => Find(new[] { node });

		/// <summary>
		/// Finds the matching elements in the nodes and their descendants, in document order.
		/// </summary>
		public IEnumerable<HtmlElementNode> Find(IEnumerable<HtmlNode> nodes)
		{
			HashSet<IElement> seen = new HashSet<IElement>();
			List<HtmlElementNode> found = new List<HtmlElementNode>();
			foreach (HtmlNode node in nodes ?? Enumerable.Empty<HtmlNode>())
			{
				IEnumerable<IElement> candidates = node.Node.Descendants<IElement>();
				if (node.Node is IElement self)
				{
					candidates = candidates.Prepend(self);
				}
				foreach (IElement element in candidates)
				{
					if (this.Any(s => s.IsMatch(element)) && seen.Add(element))
					{
						found.Add(new HtmlElementNode(element));
					}
				}
			}
			return found;
		}
	}
}

namespace HtmlMonkey
{
	// Placeholder: the app imports this namespace without using anything from it.
	internal static class NamespacePlaceholder { }
}

namespace HtmlMonkey.Models
{
	// Placeholder: the app imports this namespace without using anything from it.
	internal static class NamespacePlaceholder { }
}
