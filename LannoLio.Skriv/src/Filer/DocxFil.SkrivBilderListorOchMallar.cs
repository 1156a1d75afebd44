/*
 * Builds the WordprocessingML pieces of a Word export: an inline picture run, nine-level list
 * definitions and the paragraph styles. SkrivFormatmallar reads per-style values from Mallinfo and
 * the theme, converts points into the units Word expects (half-points, twips) and writes them,
 * using Halvpunkter and Hex as helpers.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace LannoLio.Skriv.Filer;

public static partial class DocxFil
{
    /// <summary>
    /// Requires b.Bild to be set, or the null-forgiving dereference throws. bildId must be the
    /// relationship id of an embedded image part. nr becomes both the drawing id and the visible
    /// name, so each picture needs its own nr.
    /// </summary>
    private static Run Bildrun(Textbit b, string bildId, uint nr)
    {
        Bild bild = b.Bild!;
        // Multiplies the size in points by 12700 EMU per point, so 100 pt becomes 1,270,000 EMU.
        // The same values feed Extent and Transform2D, which must agree or the picture is drawn
        // stretched.
        long cx = (long)Math.Round(bild.Bredd * EmuPerPunkt), cy = (long)Math.Round(bild.Höjd * EmuPerPunkt);
        string namn = $"Bild {nr}";
        return new Run(
            new Drawing(
                new DW.Inline(
                    new DW.Extent { Cx = cx, Cy = cy },
                    new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                    new DW.DocProperties { Id = nr, Name = namn },
                    new DW.NonVisualGraphicFrameDrawingProperties(
                        new A.GraphicFrameLocks { NoChangeAspect = true }),
                    new A.Graphic(
                        new A.GraphicData(
                            new PIC.Picture(
                                new PIC.NonVisualPictureProperties(
                                    new PIC.NonVisualDrawingProperties { Id = 0U, Name = $"{namn}.{bild.Ändelse}" },
                                    new PIC.NonVisualPictureDrawingProperties()),
                                new PIC.BlipFill(
                                    new A.Blip { Embed = bildId },
                                    new A.Stretch(new A.FillRectangle())),
                                new PIC.ShapeProperties(
                                    new A.Transform2D(
                                        new A.Offset { X = 0L, Y = 0L },
                                        new A.Extents { Cx = cx, Cy = cy }),
                                    new A.PresetGeometry(new A.AdjustValueList())
                                    { Preset = A.ShapeTypeValues.Rectangle })))
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
                { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U }));
    }

    /// <summary>Halva punkter: poängstorlekens måttenhet i ooxml</summary>
    private static string Halvpunkter(double pt) =>
        ((int)Math.Round(pt * 2)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Masks away the alpha byte and prints RGB as six uppercase hex digits, so 0xFF1F3864 becomes
    /// "1F3864".
    /// </summary>
    private static string Hex(uint argb) =>
        (argb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>En abstrakt listdefinition i nio nivåer: punkttecken per nivå
    /// för punktlistor, annars numrering som "1."</summary>
    private static AbstractNum Abstrakt(int id, NumberFormatValues format, string text)
    {
        // Each level restarts at 1 and uses only its own counter: level 2 shows "%3.", such as
        // "4.".
        var abs = new AbstractNum { AbstractNumberId = id };
        // Each level is indented 360 twips further than the one above, so level 0 sits at 360 and
        // level 8 at 3240. The 360 hanging indent puts the marker in the hang.
        for (int i = 0; i <= 8; i++)
            abs.Append(new Level(
                new StartNumberingValue { Val = 1 },
                new NumberingFormat { Val = format },
                new LevelText
                {
                    Val = format == NumberFormatValues.Bullet
                        ? Textdokument.Punkttecken(i) : $"%{i + 1}."
                },
                new LevelJustification { Val = LevelJustificationValues.Left },
                new PreviousParagraphProperties(
                    new Indentation { Left = (360 * (i + 1)).ToString(CultureInfo.InvariantCulture), Hanging = "360" }))
            { LevelIndex = i });
        return abs;
    }

    /// <summary>Formatmallarna till dokumentets stildel. Det som skrivs i
    /// dem ärvs av varje styckets eller teckens egna egenskaper, och designen
    /// ligger exakt som den är (brödtypsnitt och färg, rubrikernas), så att
    /// dokumentet öppnar som det ser ut här även i andra program.</summary>
    private static void SkrivFormatmallar(StyleDefinitionsPart del, Dokumenttema tema)
    {
        // Falls back to Calibri when the theme yields no font. The 22 below is in half-points, so
        // body text defaults to 11 pt unless a style sets its own size.
        string bas = Dokumenttema.FörstaTypsnitt(tema.Brödtypsnitt) ?? "Calibri";
        var styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(
                        new RunFonts { Ascii = bas, HighAnsi = bas, ComplexScript = bas, EastAsia = bas },
                        new FontSize { Val = "22" },
                        new Languages { Val = "sv-SE" })),
                new ParagraphPropertiesDefault()));

        // Mallar pairs each Formatmall with a style id and a display name.
        foreach (var (form, (id, namn)) in Mallar)
        {
            var info = Mallinfo.För(form, tema);
            // Only Normal gets the default flag. null leaves the attribute out for the others.
            var style = new Style
            {
                Type = StyleValues.Paragraph, StyleId = id,
                Default = form == Formatmall.Normal ? true : null
            };
            style.Append(new StyleName { Val = namn });
            if (form != Formatmall.Normal)
            {
                // Basing on Normal lets every style inherit the document font. NextParagraphStyle
                // makes Enter after a heading or quote return to body text.
                style.Append(new BasedOn { Val = "Normal" });
                style.Append(new NextParagraphStyle { Val = "Normal" });
            }
            style.Append(new PrimaryStyle());
            var stp = new StyleParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = ((int)(info.Före * 20)).ToString(CultureInfo.InvariantCulture),
                    After = ((int)(info.Efter * 20)).ToString(CultureInfo.InvariantCulture),
                    Line = "259", LineRule = LineSpacingRuleValues.Auto
                });
            if (info.Indrag > 0)
                stp.Append(new Indentation { Left = ((int)(info.Indrag * 15)).ToString(CultureInfo.InvariantCulture) });
            if (form is Formatmall.Rubrik1 or Formatmall.Rubrik2 or Formatmall.Rubrik3)
            {
                // The schema orders keepNext before spacing, so it is prepended rather than
                // appended. outlineLvl belongs after spacing and ind, so it is appended.
                stp.PrependChild(new KeepNext());
                // Subtracting 2 from the enum value gives the outline level, where 0 is the top
                // level.
                stp.Append(new OutlineLevel { Val = (int)form - 2 });
            }
            style.Append(stp);
            var srp = new StyleRunProperties();
            string? typsnitt = Dokumenttema.FörstaTypsnitt(info.Typsnitt);
            // A font is written only when it differs from the base. EastAsia is not overridden, so
            // East Asian text keeps the default font.
            if (typsnitt is not null && typsnitt != bas)
                srp.Append(new RunFonts { Ascii = typsnitt, HighAnsi = typsnitt, ComplexScript = typsnitt });
            // Run properties are appended in schema order: fonts, bold, italic, colour, then size.
            if (info.Fet) srp.Append(new Bold());
            if (info.Kursiv) srp.Append(new Italic());
            srp.Append(new Color { Val = Hex(info.Färg) });
            srp.Append(new FontSize { Val = Halvpunkter(info.Storlek) });
            style.Append(srp);
            styles.Append(style);
        }
        // Replaces any existing styles in the part entirely.
        del.Styles = styles;
    }
}
