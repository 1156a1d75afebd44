/*
 * Fixed paragraph settings for Avalonia's text formatting. Every value is set once in the
 * constructor, and the overrides only return it; the tab step is shared rather than passed in.
 */
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace LannoLio.Skriv.Vy;

/// Styckets fasta egenskaper.
internal sealed class Styckeegenskaper : TextParagraphProperties
{
    private FlowDirection _riktning;
    private Avalonia.Media.TextAlignment _justering;
    private bool _förstaRaden; private bool _alltidHopfällbar;
    private TextRunProperties _standard;
    private TextWrapping _radbrytning;
    private double _radhöjd; private double _indrag; private double _teckenavstånd;

    /// <summary>
    /// The values are stored exactly as passed, so the caller must give the line height, indent and
    /// letter spacing already in layout units.
    /// </summary>
    public Styckeegenskaper(FlowDirection riktning, Avalonia.Media.TextAlignment justering,
        bool förstaRaden, bool alltidHopfällbar, TextRunProperties standard,
        TextWrapping radbrytning, double radhöjd, double indrag, double teckenavstånd)
    { _riktning = riktning; _justering = justering; _förstaRaden = förstaRaden; _alltidHopfällbar = alltidHopfällbar;
      _standard = standard; _radbrytning = radbrytning; _radhöjd = radhöjd; _indrag = indrag; _teckenavstånd = teckenavstånd; }

    public override FlowDirection FlowDirection => _riktning;
    public override Avalonia.Media.TextAlignment TextAlignment => _justering;
    public override double LineHeight => _radhöjd;
    public override bool FirstLineInParagraph => _förstaRaden;
    public override bool AlwaysCollapsible => _alltidHopfällbar;
    public override TextRunProperties DefaultTextRunProperties => _standard;
    public override TextWrapping TextWrapping => _radbrytning;
    public override double Indent => _indrag;
    public override double LetterSpacing => _teckenavstånd;
    /// <summary>
    /// Every paragraph gets the same tab step from Sidlayout.Tabbsteg, so tab stops line up across
    /// paragraphs.
    /// </summary>
    public override double DefaultIncrementalTab => Sidlayout.Tabbsteg;
}
