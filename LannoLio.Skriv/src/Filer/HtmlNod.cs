/*
 * Parses HTML text into a tree whose root is a "#rot" node and whose text pieces are "#text"
 * nodes. Tolka scans for '<' and adds the text between tags as decoded text. It skips comments and
 * declarations, finds each tag's end with TaggSlut and reads its name and attributes with
 * LäsElement. A stack of open elements supplies each new node's parent, and closing tags pop it.
 * Every element keeps the whole source string plus start and end offsets, from which YttreHtml
 * cuts its raw HTML.
 */
using System.Collections.Immutable;

namespace LannoLio.Skriv.Filer;

/// <summary>
/// Minimal HTML-tolkare: bygger ett nodträd av element och textnoder med attribut,
/// tolkad style och elementets rå-HTML. Trasig HTML (ej stängda eller ej öppnade
/// taggar) tolereras.
/// </summary>
public sealed class HtmlNod
{
	public string Namn { get; }
	public HtmlNod? Förälder { get; private set; }
	public List<HtmlNod> Barn { get; } = new();
	public string Text { get; private set; } = "";
	private readonly Dictionary<string, string> _attribut = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Offsets into _källa. _slut first points just past the opening tag and is moved past the
	/// closing tag when the element is popped.
	/// </summary>
	private int _start, _slut;
	private string _källa = "";

	private HtmlNod(string namn) { Namn = namn; }

	/// <summary>Elementets rå-HTML, från öppningstaggen till och med stängningen.</summary>
	public string YttreHtml
	{
		get { var l = _källa; int a = _start; return _slut > _start ? l.Substring(a, _slut - a) : ""; }
	}

	/// <summary>Style-attributet tolkat till egenskap → värde (egenskapsnamn i gemener,
	/// "!important" borttaget).</summary>
	public Dictionary<string, string> Stil => _stil ??= TolkaStil(Attribut("style"));
	/// <summary>
	/// Filled on first access to Stil and reused afterwards.
	/// </summary>
	private Dictionary<string, string>? _stil;
	private static Dictionary<string, string> TolkaStil(string? stil)
	{
		var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var del in (stil ?? "").Split(';'))
		{
			int kol = del.IndexOf(':');
			// kol > 0 drops pieces with no colon or an empty name; "Color: red !important;x"
			// yields only color → "red".
			if (kol > 0) d[del[..kol].Trim().ToLowerInvariant()] =
				del[(kol + 1)..].Trim().Replace("!important", "").Trim();
		}
		return d;
	}

	public bool ÄrText => Namn == "#text";
	public string? Attribut(string namn) => _attribut.GetValueOrDefault(namn);
	public bool HarKlass(string klass) =>
		(Attribut("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(klass);

	/// <summary>
	/// Depth-first in document order over descendants only; the node itself is never yielded.
	/// </summary>
	public IEnumerable<HtmlNod> Alla(string namn)
	{
		foreach (var b in Barn)
		{
			if (b.Namn == namn) yield return b;
			foreach (var d in b.Alla(namn)) yield return d;
		}
	}

	/// <summary>
	/// Walks the parent chain upward, starting at this node or, with inklusive false, at its
	/// parent.
	/// </summary>
	public HtmlNod? Närmaste(string namn, bool inklusive = true)
	{
		for (var n = inklusive ? this : Förälder; n is not null; n = n.Förälder)
			if (n.Namn == namn) return n;
		return null;
	}

	public string TextInnehåll() =>
		ÄrText ? Text : string.Concat(Barn.Select(b => b.TextInnehåll()));

	private static readonly HashSet<string> Tomma = new()
		{"br", "hr", "img", "col", "input", "meta", "link", "wbr", "area", "base", "source"};

	public static HtmlNod Tolka(string html)
	{
		var rot = new HtmlNod("#rot");
		var stack = new Stack<HtmlNod>();
		void LäggText(string t)
		{
			if (t.Length == 0) return;
			// Text is entity-decoded, so "a &amp; b" is stored as "a & b".
			var text = new HtmlNod("#text") { Text = System.Net.WebUtility.HtmlDecode(t), Förälder = stack.Peek() };
			stack.Peek().Barn.Add(text);
		}
		stack.Push(rot);
		int i = 0;
		while (i < html.Length)
		{
			int lt = html.IndexOf('<', i);
			if (lt < 0) { LäggText(html[i..]); break; }
			if (lt > i) LäggText(html[i..lt]);
			// A comment without "-->" swallows the rest of the input.
			if (string.CompareOrdinal(html, lt, "<!--", 0, 4) == 0)
			{
				int slut = html.IndexOf("-->", lt + 4, StringComparison.Ordinal);
				i = slut < 0 ? html.Length : slut + 3;
				continue;
			}
			int gt = TaggSlut(html, lt + 1);
			// A '<' with no matching '>' is kept as literal text to the end.
			if (gt < 0) { LäggText(html[lt..]); break; }
			string tagg = html[(lt + 1)..gt];
			i = gt + 1;
			// Doctype and processing-instruction tags produce no node.
			if (tagg.StartsWith('!') || tagg.StartsWith('?')) continue;
			if (tagg.StartsWith('/'))
			{
				// Stängtagg: stäng öppna element upp till och med det matchande.
				var namn = tagg[1..].Trim().ToLowerInvariant();
				// Ej-öppnad stängtagg (trasig HTML) lämnas opåverkad.
				if (stack.Any(n => n.Namn == namn))
					while (stack.Count > 1)
					{
						// Given the stack rot, p, b, i, the tag "</b>" pops i and b, and both end
						// at the current position. Count > 1 keeps the root from ever being
						// popped.
						var nod = stack.Pop();
						nod._slut = i;
						if (nod.Namn == namn) break;
					}
				continue;
			}
			// The trailing slash is stripped before the name is read. Self-closed and void
			// elements are never pushed, so they get no children.
			bool självstängd = tagg.EndsWith('/');
			if (självstängd) tagg = tagg[..^1];
			var element = LäsElement(tagg);
			if (element is null) continue;
			element._källa = html;
			element._start = lt;
			element._slut = i;   // uppdateras när egen stängtagg passeras
			element.Förälder = stack.Peek();
			stack.Peek().Barn.Add(element);
			if (!självstängd && !Tomma.Contains(element.Namn)) stack.Push(element);
		}
		// Öppna element som aldrig stängdes slutar vid dokumentets slut.
		while (stack.Count > 1)
		{
			var nod = stack.Pop();
			nod._slut = html.Length;
		}
		return rot;
	}

	/// Hittar taggens slut med hänsyn till citattecken i attributvärden.
	private static int TaggSlut(string html, int från)
	{
		char? citat = null;
		for (int i = från; i < html.Length; i++)
		{
			char c = html[i];
			// Inside a quote only the same quote character ends it, so the '>' in title="a>b" does
			// not end the tag.
			if (citat is not null) { if (c == citat) citat = null; }
			else if (c is '"' or '\'') citat = c;
			else if (c == '>') return i;
		}
		return -1;
	}

	private static HtmlNod? LäsElement(string tagg)
	{
		int i = 0;
		while (i < tagg.Length && !char.IsWhiteSpace(tagg[i])) i++;
		string namn = tagg[..i].ToLowerInvariant();
		if (namn.Length == 0) return null;
		var element = new HtmlNod(namn);
		while (i < tagg.Length)
		{
			while (i < tagg.Length && char.IsWhiteSpace(tagg[i])) i++;
			int start = i;
			while (i < tagg.Length && tagg[i] != '=' && !char.IsWhiteSpace(tagg[i])) i++;
			string attnamn = tagg[start..i];
			// An empty name comes from a stray '=' or similar character; skipping one character
			// keeps the loop moving.
			if (attnamn.Length == 0) { i++; continue; }
			while (i < tagg.Length && char.IsWhiteSpace(tagg[i])) i++;
			string värde = "";
			if (i < tagg.Length && tagg[i] == '=')
			{
				i++;
				while (i < tagg.Length && char.IsWhiteSpace(tagg[i])) i++;
				if (i < tagg.Length && tagg[i] is '"' or '\'')
				{
					char q = tagg[i];
					int slut = tagg.IndexOf(q, i + 1);
					// An unterminated quote takes the rest of the tag as the value.
					if (slut < 0) slut = tagg.Length;
					värde = tagg[(i + 1)..slut];
					i = slut + 1;
				}
				else
				{
					int värdeStart = i;
					while (i < tagg.Length && !char.IsWhiteSpace(tagg[i])) i++;
					värde = tagg[värdeStart..i];
				}
			}
			// A bare attribute gets "", and for a repeated name the last value wins, compared
			// case-insensitively.
			element._attribut[attnamn] = System.Net.WebUtility.HtmlDecode(värde);
		}
		return element;
	}
}
