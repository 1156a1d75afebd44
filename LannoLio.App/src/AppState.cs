using LannoLio.Core;
using LannoLio.Core.Installningar;
using LannoLio.Kalkyl;
using LannoLio.Skriv;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LannoLio.App;

// Senaste filerna, delas av alla moduler.
public static class AppState
{
    public static SenasteFiler SenasteFiler { get; } = new(Datamapp.Sökväg);
}

// Ser till att det bara körs ett Lannolio i taget. Ett till
// kan öppna dokument direkt i det som redan körs istället för att starta
// om sig. Dokumenten skickas till det igenom en namngiven pipe.

internal static class EnInstans
{
    private static readonly string Namn = "LannoLio-" + Environment.UserName;
    private static Mutex? _lås;
    private const string Slut = "*";

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    // Sant om det är det enda som körs. Om ett annat redan körs skickas filerna
    // dit och falskt returneras, alltså att detta kan avslutas. Misslyckas
    // skickandet returneras sant ändå.
    public static bool FörsökBliEnsam(string[] filer)
    {
        try
        {
            _lås = new Mutex(false, Namn + "-lås");
            bool ensam;
            try { ensam = _lås.WaitOne(0); }
            // AbandonedMutex betyder att programmet som ägde låset avslutades
            // utan att låta det gå - låset har då tagits över härifrån
            catch (AbandonedMutexException) { ensam = true; }
            if (ensam) return true;
            if (LämnaÖver(filer)) return false;   // det andra tog emot filerna
        }
        catch (Exception fel) { Logg.Fel("Kunde inte kontrollera om LannoLio redan körs", fel); }
        return true;   // hellre än att bli oanvändbart om något gick fel
    }

    private static bool LämnaÖver(string[] filer)
    {
        var sökvägar = filer.Select(Path.GetFullPath).ToList();
        // Det andra startar lite efter att pipen skapades, det ska hinnas med.
         var slut = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < slut)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", Namn, System.IO.Pipes.PipeDirection.InOut);
                pipe.Connect((int)Math.Max(100, (slut - DateTime.UtcNow).TotalMilliseconds));
                // Fönstret som redan körs ska kliva fram
                if (OperatingSystem.IsWindows()) AllowSetForegroundWindow(-1);
                var ut = new StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
                foreach (var fil in sökvägar) ut.WriteLine(fil);
                ut.WriteLine(Slut);
                if (new StreamReader(pipe, System.Text.Encoding.UTF8).ReadLine() == "ok")
                    return true;
            }
            catch (Exception fel) when (fel is IOException or TimeoutException) { }
            Thread.Sleep(100);
        }
        Logg.Fel("Kunde inte lämna över till LannoLio som redan körs", null);
        return false;
    }

    // Lyssnar efter filer som läggs till när programmet är igång.
    public static void Lyssna(Action<IReadOnlyList<string>> tagEmot) =>
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                        Namn, System.IO.Pipes.PipeDirection.InOut, 1);
                    pipe.WaitForConnection();
                    var ind = new StreamReader(pipe, System.Text.Encoding.UTF8);
                    var filer = new List<string>();
                    for (string? rad; (rad = ind.ReadLine()) is not null && rad != Slut;)
                        if (rad.Length > 0) filer.Add(rad);
                    new StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true }
                        .WriteLine("ok");
                    tagEmot(filer);
                }
                catch (Exception fel)
                {
                    Logg.Fel("Fel när en fil togs emot från ett annat LannoLio", fel);
                    Thread.Sleep(500);
                }
            }
        })
        { IsBackground = true, Name = "EnInstans" }.Start();
}
