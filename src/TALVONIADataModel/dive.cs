/*
 * Data classes for one boat excursion: departure, boat, centre, head counts and arrays of guides,
 * crew and guests, with no logic. The tot counts are separate properties, not derived from the
 * arrays, so nothing here keeps them in step with the array lengths.
 */
using System;

namespace TALVONIADataModel.talvonia.dive
{
    /// <summary>
    /// Guides and crew of an excursion; BoatList reads these by property name.
    /// </summary>
    public class ExcursionStaff
    {
        public int progNum { get; set; }
        public string name { get; set; }
        public string activity { get; set; }
        public string docNumber { get; set; }
        public string docImage { get; set; }
    }

    public class ExcursionGuest
    {
        public int progNum { get; set; }
        public string name { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public DateTime? birthDate { get; set; }
        public string gender { get; set; }
        public string nationality { get; set; }
        public string docNumber { get; set; }
        public string hotel { get; set; }
        public string room { get; set; }
        public string activity { get; set; }
        public string CdwsActivity { get; set; }
        public string CdwsRespPassport { get; set; }
        public string CdwsRespNationality { get; set; }
    }

    public class Excursion
    {
        /// <summary>
        /// Not nullable, unlike boatPermExpiry and birthDate, so an excursion without a departure
        /// date holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime departDate { get; set; }
        public string departTime { get; set; }
        public string departJetty { get; set; }
        public string destination { get; set; }

        public string boatName { get; set; }
        public string boatRegNumber { get; set; }
        public DateTime? boatPermExpiry { get; set; }
        /// <summary>
        /// Capacities are plain ints with no check against totGuests or totCrew.
        /// </summary>
        public int boatPaxCapacity { get; set; }
        public int boatCrewCapacity { get; set; }

        public string centerName { get; set; }
        public string centerRegNumber { get; set; }

        public int totGuests { get; set; }
        public int totCrew { get; set; }
        public int totAdults { get; set; }
        public int totChildren { get; set; }
        public int totLocals { get; set; }
        public int totForeigners { get; set; }

        /// <summary>
        /// Guides and crew share the ExcursionStaff shape; each array stays null, not empty, until
        /// set.
        /// </summary>
        public ExcursionStaff[] guides { get; set; }
        public ExcursionStaff[] crew { get; set; }
        public ExcursionGuest[] guests { get; set; }
    }
}
