namespace LannoLio.Core.Moduler;

/// <summary>Kommandon från menyn Redigera och Arkiv; namnen är menyns Tag.</summary>
public enum Kommando
{
    Ångra, GörOm, KlippUt, Kopiera, KlistraIn, Radera, MarkeraAllt, ExporteraPdf, SkrivUt
}
