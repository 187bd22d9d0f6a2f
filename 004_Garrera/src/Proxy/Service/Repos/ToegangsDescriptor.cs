/*
 * Holds the access values read for a user. The login permission and the admin-block value are
 * fixed at construction, while the system-management flag and AccessToAdmin stay settable.
 */
namespace Garrera.Proxy.Service.Repos
{
    public class ToegangsDescriptor
    {
        public bool GebruikerMagInloggen { get;}
        public int AdminGeblokkeerd { get;}
        public bool GebruikerIsSysteembeheer { get; set; }
        public int AccessToAdmin { get; set; }
        
        public ToegangsDescriptor(bool gebruikerMagInloggen, int adminGeblokkeerd, bool gebruikerIsSysteembeheer, int accessToAdmin)
        {
            GebruikerMagInloggen = gebruikerMagInloggen;
            AdminGeblokkeerd = adminGeblokkeerd;
            GebruikerIsSysteembeheer = gebruikerIsSysteembeheer;
            AccessToAdmin = accessToAdmin;
        }
    }
}
