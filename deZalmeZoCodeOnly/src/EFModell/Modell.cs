/*
 * Entity model of flights, pilots and passengers: a flight has an optional pilot and copilot of
 * the same Pilot type, and Flug.Passagiere with Passagier.Fluege forms a many-to-many link, while
 * Pilot and Passagier inherit from Person. The two attributes have no members; their effect comes
 * from the conventions that read them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EFModell
{
    /// <summary>
    /// Exempts a property from the optimistic concurrency check of ConcurrencyFixedConvention.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConcurrencyNoCheckAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a DateTime property that DBDateAttributeConvention stores as SQL "date".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DBDateAttribute : Attribute
    {
    }

    public class Flug
    {
        // "Nr" is no key by EF's conventions.
        [Key, ConcurrencyNoCheck]
        public int FlugNr { get; set; }
        public string Abflugort { get; set; }
        public string Zielort { get; set; }
        public short? FreiePlaetze { get; set; }
        public short? Plaetze { get; set; }
        public DateTime Datum { get; set; }

        /// <summary>
        /// The nullable key makes the pilot optional, and the same holds for the copilot; both keys
        /// may point to the same Pilot row.
        /// </summary>
        public int? PilotID { get; set; }
        [ForeignKey("PilotID")]
        public Pilot Pilot { get; set; }
        public int? CopilotID { get; set; }
        [ForeignKey("CopilotID")]
        public Pilot Copilot { get; set; }

        public ICollection<Passagier> Passagiere { get; set; }
    }

    public class Person
    {
        /// <summary>
        /// PersonID is the key by EF's name convention, and Pilot and Passagier share it through
        /// inheritance.
        /// </summary>
        [ConcurrencyNoCheck]
        public int PersonID { get; set; }
        public string Name { get; set; }
        public string Vorname { get; set; }
    }

    public class Pilot : Person
    {
        public DateTime FlugscheinSeit { get; set; }
    }

    public class Passagier : Person
    {
        public string KundenStatus { get; set; }
        public ICollection<Flug> Fluege { get; set; }
    }
}
