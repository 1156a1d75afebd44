/*
 * Left out of the build (README): the two pieces of DocxFil that nothing uses and that cannot
 * compile. StyckeLäsare is an enumerable that is also its own enumerator (the same walk as
 * LäsStycken), and its Dispose finishes any walk still in progress; its Läsläge type and most of
 * the members it calls, and the hc/hd types of TömText, exist nowhere.
 * Moved here from DocxFil.Format.cs (TömText) and DocxFil.SkrivStycke.cs (StyckeLäsare).
 */
using System;
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using LannoLio.Skriv.Modell;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace LannoLio.Skriv.Filer;

public static partial class DocxFil
{
    private static void TömText(ref hc a, ref hd b)
    {
        // The pending text is appended at the end of the paragraph with the pending format. The
        // buffer is then cleared, so the same text is not added twice.
        if (b.text.Length > 0) a.stycke = a.stycke.Infoga(a.stycke.Längd, b.text.ToString(), b.format);
        b.text.Clear();
    }

    private sealed partial class StyckeLäsare : IEnumerable<Modell.Stycke>, System.Collections.IEnumerable,
        IEnumerator<Modell.Stycke>, System.Collections.IEnumerator, IDisposable
    {
        private int tillstånd;
        private Modell.Stycke aktuellt;
        private int trådId;
        private Paragraph p;
        /// <summary>
        /// Each field ending in Argument holds a value supplied from outside, next to a private
        /// field of the same name without the suffix.
        /// </summary>
        public Paragraph pArgument;
        private Func<string, int, Modell.Formatmall> mallFör;
        public Func<string, int, Modell.Formatmall> mallFörArgument;
        private Func<int, Modell.Listtyp> listtyp;
        public Func<int, Modell.Listtyp> listtypArgument;
        private Func<string, Modell.Listtyp?> listaFörStil;
        public Func<string, Modell.Listtyp?> listaFörStilArgument;
        private HashSet<string> varningar;
        public HashSet<string> varningarArgument;
        private Func<string, string?> länkFör;
        public Func<string, string?> länkFörArgument;
        private Func<Run, string?> kommentarFör;
        public Func<Run, string?> kommentarFörArgument;
        private Läsläge läge;
        private Func<W.Drawing, Modell.Bild?> läsBild;
        public Func<W.Drawing, Modell.Bild?> läsBildArgument;
        private string? stilId;
        private Modell.Formatmall mall;
        private Modell.Listtyp lista;
        private int nivå;
        private Modell.Styckejustering justering;
        private Modell.Styckeavstånd? avstånd;
        private double indrag;
        private IEnumerator<Run>? körningar;
        private OpenXmlElementList.Enumerator element;

        public StyckeLäsare(int tillstånd)
        {
            // The thread id is recorded alongside the starting state.
            this.tillstånd = tillstånd;
            trådId = Environment.CurrentManagedThreadId;
        }

        void IDisposable.Dispose()
        {
            int läget = tillstånd;
            // Only states -4, -3 and 1 have open work. The runs enumerator is finished only in -4
            // and 1, while the element enumerator is finished in all three. It sits in finally so
            // that it still runs if SlutförKörningar throws.
            if (läget == -4 || läget == -3 || läget == 1)
            {
                try
                {
                    if (läget == -4 || läget == 1)
                    {
                        SlutförKörningar();
                    }
                }
                finally
                {
                    SlutförElement();
                }
            }
            // The per-paragraph fields are cleared and the state is set to -2, so a second Dispose
            // matches none of the states above and does nothing beyond this clearing.
            läge = default;
            stilId = null;
            avstånd = null;
            körningar = null;
            element = default;
            tillstånd = -2;
        }
    }
}
