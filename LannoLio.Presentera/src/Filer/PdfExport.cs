/*
 * Rasterizes every slide into encoded image bytes with RitaBilder, then Spara turns that list into
 * a PDF with one page per image. Spara matches images to slides by index, so the list from
 * RitaBilder should be passed in unchanged. Each page stacks the image under the slide's text
 * boxes, which are converted from design pixels to points. An image with no matching slide gets a
 * page without text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LannoLio.Presentera.Modell;
using LannoLio.Presentera.Vy;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace LannoLio.Presentera.Filer;

/// <summary>
/// Exporterar bildspelet till PDF: var sida är en rastrerad bild av bilden, med
/// bildens textrutor som ett nästan osynligt textlager ovanpå. Texten i PDF:en
/// blir därmed sökbar och markerbar.
/// </summary>
public static class PdfExport
{
    /// <summary>
    /// With the 1.5 scale used in RitaBilder, a 1280×720 design surface fills this 1920×1080 bitmap
    /// exactly.
    /// </summary>
    private const int Bredd = 1920;
    private const int Höjd = 1080;

    /// Rasterspåret: varje bilds yta renderad på skala 1.5.
    public static List<byte[]> RitaBilder(Bildspel spel)
    {
        // The theme is looked up once and shared by every slide.
        Tema tema = Teman.Hämta(spel.Tema);
        List<byte[]> bilder = new();
        for (int i = 0; i < spel.Bilder.Count; i++)
        {
            using RenderTargetBitmap mål = new RenderTargetBitmap(new PixelSize(Bredd, Höjd), new Vector(96, 96));
            // The context and transform are disposed before Save, so the drawing is finished when
            // the bitmap is encoded.
            using (DrawingContext ctx = mål.CreateDrawingContext())
                using (ctx.PushTransform(Matrix.CreateScale(1.5, 1.5)))
                    Bildritare.Rita(ctx, spel.Bild(i), tema);
            using MemoryStream ms = new MemoryStream();
            mål.Save(ms);
            bilder.Add(ms.ToArray());
        }
        return bilder;
    }

    public static void Spara(IReadOnlyList<byte[]> bilder, Bildspel spel, string sökväg)
    {
        QuestPDF.Settings.License = LicenseType.Professional;
        // With this check off, text whose glyphs the font lacks does not stop generation.
        QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

        Document.Create(dok =>
        {
            for (int i = 0; i < bilder.Count; i++)
            {
                byte[] bild = bilder[i];
                // Textrutorna är bildens objekt av typen "text".
                List<JsonObject> textrutor = i < spel.Bilder.Count
                    ? Bildspel.Objekt(spel.Bild(i)).OfType<JsonObject>()
                        .Where(o => J.Str(o, "t", "") == "text").ToList()
                    : new();

                dok.Page(sida =>
                {
                    // 720×405 points keeps the 16:9 ratio of the image, so FitArea fills the page
                    // without bars.
                    sida.Size(new PageSize(720, 405, Unit.Point));
                    sida.Margin(0, Unit.Point);
                    sida.Content().Layers(lager =>
                    {
                        lager.PrimaryLayer().Image(bild).FitArea();
                        foreach (var s in textrutor)
                        {
                            // For example, a box at x = 100 lands at (100 + 10) × 0.5625 = 61.875
                            // points.
                            float px = 0.5625f; // punkt per design-pixel (720/1280)
                            // List items get a "1. " or "• " prefix, and blank lines are dropped.
                            var rader = Textinnehåll.Tolka(J.Str(s, "html", ""))
                                .Select(st => (st.Punkt ? (st.Nummer is int n ? $"{n}. " : "• ") : "") + st.Text)
                                .Where(r => r.Trim().Length > 0).ToList();
                            if (rader.Count == 0) continue;

                            // Sizes under 6 design pixels are raised to 6; the default of 32
                            // becomes 18 points.
                            float storlek = (float)Math.Max(6, J.Tal(s, "fs", 32)) * px;
                            // The box is inset by 10 and 6 design pixels and made 20 narrower,
                            // with a minimum width of 10.
                            lager.Layer().Unconstrained()
                                .TranslateX((float)(J.Tal(s, "x", 0) + 10) * px)
                                .TranslateY((float)(J.Tal(s, "y", 0) + 6) * px)
                                .Width((float)Math.Max(10, J.Tal(s, "w", 100) - 20) * px)
                                .Text(t =>
                                {
                                    // An alpha of 1 out of 255 keeps the text searchable while it
                                    // stays practically invisible over the image.
                                    t.DefaultTextStyle(x => x.FontSize(storlek).FontColor("#01000000"));
                                    foreach (string r in rader) t.Line(r);
                                });
                        }
                    });
                });
            }
        }).GeneratePdf(sökväg);
    }
}
