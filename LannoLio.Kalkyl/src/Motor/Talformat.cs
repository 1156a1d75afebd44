using System.Text;

namespace LannoLio.Kalkyl.Motor;

/// <summary>
/// Talformat i Excels anda: formatkoder som <c>#,##0.00;-#,##0.00</c> med upp till
/// fyra sektioner (positivt;negativt;noll;text), färgmarkörer som <c>[Red]</c>,
/// valutakoder som <c>[$kr-SE]</c> och citerad text.
/// 
/// <para>Datumkoder (med d, m, y, h eller s) visar serienumret som datum och tid.</para>
/// </summary>
public static class Talformat
{
    // Inbyggda formatkoder:
    public const string Allmänt = "General";
    public const string Tal = "#,##0.00";
    public const string Valuta = "#,##0.00 \"kr\"";
    public const string Procent = "0%";
    public const string Datum = "yyyy-mm-dd";
    public const string DatumTid = "yyyy-mm-dd hh:mm";
    public const string Text = "@";

    /// <summary>Är koden den inbyggda "Allmänt"? Gäller också en tom kod.</summary>
    public static bool ÄrAllmänt(string kod)
    {
        return string.IsNullOrEmpty(kod) || kod.Equals(Allmänt, StringComparison.OrdinalIgnoreCase);
    }

    // ====================================================================
    //  Visning med formatkod
    // ====================================================================

    /// <summary>
    /// Formaterar ett värde med formatkoden: vald sektion (den negativa visar
    /// absolutbeloppet, nollsektionen används för noll, textsektionen bär <c>@</c>),
    /// datumkoder och <c>[Red]</c>/<c>[$kr-SE]</c>-koder. Tomt, logiskt, fel och
    /// Allmänt visas oförändrat.
    /// 
    /// <para>Returnerar den formaterade texten och ev. färg.</para>
    /// </summary>
    public static FormateratVärde Formatera(Värde v, string kod)
    {
        if (v.ÄrTom || v.ÄrFel || v.ÄrLogiskt || ÄrAllmänt(kod))
        {
            return new FormateratVärde(v.Visa(), null);
        }

        try
        {
            var delar = DelaSektioner(kod);

            if (v.ÄrText)
            {
                // Texten visas i text-sektionen (den med @), annars oförändrad:
                var textdel = delar.Count >= 4 ? delar[3] : delar.FirstOrDefault(s => InnehållerUtanförCitat(s, '@'));
                if (textdel == null)
                {
                    return new FormateratVärde(v.Text ?? "", null);
                }
                var (färgen, del, _) = Förbered(textdel);
                return new FormateratVärde(ErsättSnabel(del, v.Text ?? ""), färgen);
            }

            double tal = v.Tal;
            bool visaMedMinus = false;
            string forDel;
            if (delar.Count >= 3 && tal == 0)
            {
                forDel = delar[2]; // Noll-sektionen
            }
            else if (delar.Count >= 2 && tal < 0)
            {
                forDel = delar[1]; // Negativ-sektionen, med absolutbelopp
                visaMedMinus = true;
            }
            else
            {
                forDel = delar[0]; // Positiv-sektionen (eller ensam)
            }

            var (färg, kodDel, valuta) = Förbered(forDel!);
            if (ÄrDatumkod(kodDel))
            {
                return new FormateratVärde(FormateraDatum(tal, kodDel), färg);
            }

            double visa = visaMedMinus ? Math.Abs(tal) : tal;
            visa = double.Parse(visa.ToString("G15", System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.CultureInfo.InvariantCulture);
            string netKod = TillNetKod(kodDel, valuta);
            if (netKod.Trim().Length == 0)
            {
                return new FormateratVärde("", färg);
            }
            return new FormateratVärde(visa.ToString(netKod, Värde.Svenska), färg);
        }
        catch (FormatException)
        {
            return new FormateratVärde(v.Visa(), null);
        }
    }

    /// <summary>
    /// Delar formatkoden i sektioner vid sektionsavskiljaren, utanför citat och
    /// hakparenteser.
    /// </summary>
    internal static List<string> DelaSektioner(string kod)
    {
        var delar = new List<string>();
        var del = new StringBuilder();
        bool citat = false, hakparentes = false;
        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            if (c == '\\' && i + 1 < kod.Length && !citat)
            {
                del.Append(c).Append(kod[++i]);
                continue;
            }
            if (c == '"' && !hakparentes) { citat = !citat; }
            else if (c == '[' && !citat) { hakparentes = true; }
            else if (c == ']' && !citat) { hakparentes = false; }

            if (c == ';' && !citat && !hakparentes)
            {
                delar.Add(del.ToString());
                del.Clear();
                continue;
            }
            del.Append(c);
        }
        delar.Add(del.ToString());

        return delar;
    }

    /// <summary>
    /// Plockar ut <c>[Färg]</c> och valutakoden <c>[$kr-SE]</c> ur delen så
    /// .Net-formateringen slipper hakparenteserna: färgen som ARGB, valutan som
    /// citerad text på sin plats i koden.
    /// </summary>
    private static (uint? Färg, string Kod, string? Valuta) Förbered(string del)
    {
        uint? färg = null;
        string? valuta = null;
        var kod = new StringBuilder();
        bool citat = false;
        for (int i = 0; i < del.Length; i++)
        {
            char c = del[i];
            if (c == '"')
            {
                citat = !citat;
            }
            if (c == '[' && !citat)
            {
                int slut = del.IndexOf(']', i);
                if (slut < 0)
                {
                    break;
                }
                string inre = del[(i + 1)..slut];
                if (inre.StartsWith('$'))
                {
                    int bindestreck = inre.IndexOf('-');
                    string tecken = bindestreck >= 0 ? inre.Substring(1, bindestreck - 1) : inre[1..];
                    if (tecken.Length > 0)
                    {
                        kod.Append('"').Append(tecken).Append('"');
                        valuta = tecken;
                    }
                }
                else if (FärgFrånNamn(inre) is { } farg)
                {
                    färg = farg;
                }
                i = slut;
            }
            else
            {
                kod.Append(c);
            }
        }
        return (färg, kod.ToString(), valuta);
    }

    /// <summary>
    /// Färgnamn på svenska eller engelska som ARGB.
    /// </summary>
    private static uint? FärgFrånNamn(string namn)
    {
        return namn.ToLowerInvariant() switch
        {
            "black" or "svart" => 0xFF000000,
            "red" or "röd" => 0xFFC4453A,
            "green" or "grön" => 0xFF2F8F5B,
            "blue" or "blå" => 0xFF2E6F9E,
            "yellow" or "gul" => 0xFFB7790F,
            "magenta" => 0xFFB0307A,
            "cyan" => 0xFF2C7468,
            "white" or "vit" => 0xFFFFFFFF,
            _ => null,
        };
    }

    /// <summary>
    /// Formatkoden till en .Net-formatsträng: <c>@</c> tas bort, <c>_</c> och dess
    /// tecken blir ett mellanslag, <c>*</c> och dess tecken tas bort, bakåtstreck och
    /// citat behålls och <c>General</c> blir ett tal med upp till tio decimaler.
    /// </summary>
    private static string TillNetKod(string kod, string? valuta)
    {
        var ut = new StringBuilder();
        bool citat = false;
        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            if (c == '"')
            {
                citat = !citat;
                ut.Append(c);
                continue;
            }
            if (citat)
            {
                ut.Append(c);
                continue;
            }
            switch (c)
            {
                case '@':
                    continue;
                case '_' when i + 1 < kod.Length:
                    // Utfyllnad med ett tecknets bredd visas som ett mellanslag:
                    ut.Append("\" \"");
                    i++;
                    continue;
                case '*' when i + 1 < kod.Length:
                    i++;
                    continue;
                case '\\' when i + 1 < kod.Length:
                    ut.Append('\\').Append(kod[++i]);
                    continue;
                default:
                    if ((c == 'G' || c == 'g') &&
                        string.Compare(kod, i, Allmänt, 0, Allmänt.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        ut.Append("0.##########");
                        i += Allmänt.Length - 1;
                        continue;
                    }
                    ut.Append(c);
                    continue;
            }
        }
        return ut.ToString();
    }

    private static bool InnehållerUtanförCitat(string s, char tecken)
    {
        bool citat = false;
        foreach (var c in s)
        {
            if (c == '"')
            {
                citat = !citat;
            }
            else if (c == tecken && !citat)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Textsektionen med <c>@</c> ersatt av texten.</summary>
    private static string ErsättSnabel(string kod, string text)
    {
        var ut = new StringBuilder();
        bool citat = false;
        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            if (c == '"')
            {
                citat = !citat;
            }
            else if (citat)
            {
                ut.Append(c);
            }
            else if (c == '@')
            {
                ut.Append(text);
            }
            else if (c == '\\' && i + 1 < kod.Length)
            {
                ut.Append(kod[++i]);
            }
            else if (c == '_' && i + 1 < kod.Length)
            {
                ut.Append(' ');
                i++;
            }
            else if (c == '*' && i + 1 < kod.Length)
            {
                i++;
            }
            else
            {
                ut.Append(c);
            }
        }
        return ut.ToString();
    }

    /// <summary>Är koden en datumkod (d, m, y, h eller s utanför citat och hakparenteser, före första talplats)?</summary>
    public static bool ÄrDatumkod(string kod)
    {
        if (ÄrAllmänt(kod))
        {
            return false;
        }
        bool citat = false;
        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            if (c == '"')
            {
                citat = !citat;
                continue;
            }
            if (citat)
            {
                continue;
            }
            if (c == '\\')
            {
                i++;
                continue;
            }
            if (c == '[')
            {
                int slut = kod.IndexOf(']', i);
                if (slut < 0)
                {
                    break;
                }
                i = slut;
                continue;
            }
            char lc = char.ToLowerInvariant(c);
            if (lc == 'd' || lc == 's' || lc == 'y' || lc == 'h' || lc == 'm')
            {
                return true;
            }
            if (c == '#' || c == '0')
            {
                return false; // talpositioner före ev. datumdel: en numerisk kod
            }
        }
        return false;
    }

    /// <summary>
    /// Serienumret som datum och tid enligt datumkoden (h = timme, s = sekund,
    /// m = minuter efter timmar eller före sekunder, annars månad). Serienummer utanför
    /// datumintervallet visas som <c>######</c>.
    /// </summary>
    public static string FormateraDatum(double serienummer, string kod)
    {
        if (serienummer < -657435 || serienummer > 2958465)
        {
            return new string('#', 6);
        }
        DateTime dt = DateTime.FromOADate(serienummer);
        var kultur = Värde.SvenskKultur.DateTimeFormat;
        var ut = new StringBuilder();
        bool förraVarHour = false;

        for (int i = 0; i < kod.Length; i++)
        {
            char c = kod[i];
            if (c == '"')
            {
                // Citerad text skrivs ut som den står:
                int slut = kod.IndexOf('"', i + 1);
                if (slut < 0)
                {
                    slut = kod.Length;
                }
                ut.Append(kod, i + 1, Math.Max(0, slut - i - 1));
                i = slut;
                continue;
            }
            if (c == '\\' && i + 1 < kod.Length)
            {
                ut.Append(kod[++i]);
                continue;
            }

            char lc = char.ToLowerInvariant(c);
            if (lc != 'd' && lc != 's' && lc != 'y' && lc != 'h' && lc != 'm')
            {
                if (c == '_' && i + 1 < kod.Length)
                {
                    ut.Append(' ');
                    i++;
                }
                else if (c == '*' && i + 1 < kod.Length)
                {
                    i++;
                }
                else
                {
                    ut.Append(c);
                }
                continue;
            }
            int längd = 1;
            while (i + längd < kod.Length && char.ToLowerInvariant(kod[i + längd]) == lc)
            {
                längd++;
            }
            i += längd - 1;
            switch (lc)
            {
                case 'y':
                    ut.Append(längd > 2 ? dt.Year.ToString("0000") : (dt.Year % 100).ToString("00"));
                    förraVarHour = false;
                    break;
                case 'd':
                    ut.Append(längd switch
                    {
                        1 => dt.Day.ToString(),
                        2 => dt.Day.ToString("00"),
                        3 => kultur.GetAbbreviatedDayName(dt.DayOfWeek).TrimEnd('.'),
                        _ => kultur.GetDayName(dt.DayOfWeek),
                    });
                    förraVarHour = false;
                    break;
                case 'h':
                    ut.Append(längd >= 2 ? dt.Hour.ToString("00") : dt.Hour.ToString());
                    förraVarHour = true;
                    break;
                case 's':
                    ut.Append(längd >= 2 ? dt.Second.ToString("00") : dt.Second.ToString());
                    förraVarHour = false;
                    break;
                case 'm': // minuter om efter timme eller före sekund, annars månad (som Excel)
                    if (förraVarHour || (NästaÄrSekunder(kod, i + 1) && längd <= 2))
                    {
                        ut.Append(längd >= 2 ? dt.Minute.ToString("00") : dt.Minute.ToString());
                    }
                    else
                    {
                        ut.Append(längd switch
                        {
                            1 => dt.Month.ToString(),
                            2 => dt.Month.ToString("00"),
                            3 => kultur.GetAbbreviatedMonthName(dt.Month).TrimEnd('.'),
                            _ => kultur.GetMonthName(dt.Month),
                        });
                    }
                    förraVarHour = false;
                    break;
            }
        }

        return ut.ToString();
    }

    /// <summary>Är nästa datumdel från <paramref name="från"/> sekunder?</summary>
    private static bool NästaÄrSekunder(string kod, int från)
    {
        for (int j = från; j < kod.Length; j++)
        {
            char c = char.ToLowerInvariant(kod[j]);
            if (c == 's')
            {
                return true;
            }
            if (c == 'd' || c == 'h' || c == 'm' || c == 'y')
            {
                return false;
            }
        }
        return false;
    }

    // ====================================================================
    //  Decimalknapparna
    // ====================================================================

    /// <summary>
    /// Formatkoden med en decimal mer (<paramref name="steg"/> större än noll) eller
    /// en mindre i varje sektion. Allmänt blir en talkod med det nuvarande värdets
    /// decimaler ändrade med <paramref name="steg"/>; datum- och textkoder lämnas orörda.
    /// </summary>
    public static string ÄndraDecimaler(string kod, int steg, Värde nuvarande)
    {
        if (ÄrDatumkod(kod) || kod == "@")
        {
            return kod;
        }
        if (ÄrAllmänt(kod))
        {
            // Utgår från värdets visade decimaler:
            string visa = nuvarande.ÄrTal ? Värde.VisaTal(nuvarande.Tal) : "0";
            int komma = visa.IndexOf(',');
            int decimaler = komma < 0 ? 0 : visa.Length - komma - 1;
            decimaler = Math.Max(0, decimaler + steg);
            return decimaler == 0 ? "0" : "0." + new string('0', decimaler);
        }

        var delar = DelaSektioner(kod);
        for (int i = 0; i < delar.Count; i++)
        {
            delar[i] = ÄndraDecimalerIDel(delar[i], steg);
        }
        return string.Join(';', delar);
    }

    private static string ÄndraDecimalerIDel(string del, int steg)
    {
        int sista = -1, komma = -1;
        bool citat = false;
        for (int i = 0; i < del.Length; i++)
        {
            char c = del[i];
            if (c == '"')
            {
                citat = !citat;
                continue;
            }
            if (citat)
            {
                continue;
            }
            if (c == '\\')
            {
                i++;
                continue;
            }
            if (c == '[')
            {
                int slut = del.IndexOf(']', i);
                if (slut < 0)
                {
                    break;
                }
                i = slut;
                continue;
            }
            if (c == '#' || c == '0')
            {
                sista = i;
            }
            if (c == '.')
            {
                komma = i;
            }
        }

        if (sista < 0)
        {
            return del; // ingen talplats
        }
        if (steg > 0)
        {
            return komma < 0 || komma >= sista
                ? del.Insert(sista + 1, ".0")
                : del.Insert(sista + 1, "0");
        }
        if (komma < 0 || komma > sista)
        {
            return del; // inget att ta bort
        }
        return sista != komma + 1 ? del.Remove(sista, 1) : del.Remove(komma, 2);
    }

    // ====================================================================
    //  Förslag vid inmatning
    // ====================================================================

    /// <summary>
    /// Föreslår en formatkod utifrån inmatningen: procent (<c>75 %</c>, <c>75%</c>),
    /// kronor (<c>100 kr</c>) eller tal med blanksteg som tusenavskiljare
    /// (<c>1 000</c>, <c>12 345,6</c>), med inmatningens antal decimaler. Texter som
    /// börjar med <c>'</c> eller <c>=</c> ger inget förslag. Returnerar <c>null</c> om
    /// inget förslag finns.
    /// </summary>
    public static string? Föreslå(string inmatning)
    {
        string t = inmatning.Trim();
        if (t.Length == 0 || t[0] == '\'' || t[0] == '=')
        {
            return null;
        }
        if (t.EndsWith('%') && Kalkylblad.FörsökTolkaTal(t[..^1].TrimEnd(), out _))
        {
            int decimaler = Decimaler(t[..^1].TrimEnd());
            return decimaler == 0 ? Procent : "0." + new string('0', decimaler) + "%";
        }
        if (t.EndsWith("kr", StringComparison.OrdinalIgnoreCase) &&
            Kalkylblad.FörsökTolkaTal(t[..^2].TrimEnd(), out _))
        {
            return Decimaler(t[..^2].TrimEnd()) == 0 ? "#,##0 \"kr\"" : Valuta;
        }
        if (t.Contains(' ') && Kalkylblad.FörsökTolkaTal(t, out _))
        {
            int decimaler = Decimaler(t);
            return decimaler == 0 ? "#,##0" : "#,##0." + new string('0', decimaler);
        }
        return null;
    }

    private static int Decimaler(string tal)
    {
        int komma = tal.IndexOf(',');
        return komma < 0 ? 0 : tal.Length - komma - 1;
    }
}
