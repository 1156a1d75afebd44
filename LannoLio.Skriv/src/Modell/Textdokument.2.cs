/*
 * Enumerations for paragraph styles, list types and paragraph alignment.
 */
namespace LannoLio.Skriv.Modell;

public enum Formatmall { Normal, Titel, Rubrik1, Rubrik2, Rubrik3, Citat }
public enum Listtyp { Ingen, Punkt, Numrerad }
public enum Styckejustering { Vänster, Centrerad, Höger, Marginaler }
