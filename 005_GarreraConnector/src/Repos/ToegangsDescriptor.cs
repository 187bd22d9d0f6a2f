/*
 * Carries the access facts that ExecuteStoredProcedure evaluates from the first descriptor
 * AdminInfo returns.
 */
namespace Garrera.Connector.Repos
{
    public class ToegangsDescriptor
    {
        public bool GebruikerMagInloggen { get; }

        /// <summary>
        /// Becomes the reply's blockage code when access is granted, so 0 lets the call proceed.
        /// </summary>
        public int AdminGeblokkeerd { get; }

        public bool GebruikerIsSysteembeheer { get; set; }

        /// <summary>
        /// -1 means no access unless GebruikerIsSysteembeheer is set.
        /// </summary>
        public int AccessToAdmin { get; set; }

        public ToegangsDescriptor(bool gebruikerMagInloggen, int adminGeblokkeerd, bool gebruikerIsSysteembeheer, int accessToAdmin)
        {
            this.GebruikerMagInloggen = gebruikerMagInloggen;
            this.AdminGeblokkeerd = adminGeblokkeerd;
            this.GebruikerIsSysteembeheer = gebruikerIsSysteembeheer;
            this.AccessToAdmin = accessToAdmin;
        }
    }
}
