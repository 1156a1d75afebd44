/*
 * Enumerations for paragraph alignment, list types, table styles, paragraph templates and paper
 * sizes.
 */
namespace LannoLio.Skriv.Modell;

public enum Styckejustering { Vänster, Centrerad, Höger, Marginaler }
public enum Listtyp { Ingen, Punkt, Numrerad }
public enum Tabellstil { Rutnät, Randig, FärgadRubrik, BaraLinjer, UtanRamar }

public enum Formatmall
{
    Normal,
    Titel,
    Rubrik1,
    Rubrik2,
    Rubrik3,
    Citat,
}

public enum Pappersstorlek { A4, A5, Letter }
