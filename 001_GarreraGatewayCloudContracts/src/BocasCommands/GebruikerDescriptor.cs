namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    /// <summary>
    /// Most values are fixed by the constructor; GebruikerGid and GarreraAppsConnectionId stay
    /// settable afterwards. No argument is validated.
    /// </summary>
    public class GebruikerDescriptor
    {
        public string Inlogcode { get; }
        public bool MagInloggen { get; }
        public int LastAdminGid { get; }
		public string Naam { get; }
		public int GebruikerGid { get; set; }

        public string GarreraAppsConnectionId { get; set; }
        public GebruikerDescriptor(string inlogcode, bool magInloggen, int lastAdminGid, string naam, int gebruikerGid, string garreraAppsConnectionId)
        {
            this.Inlogcode = inlogcode;
            this.MagInloggen = magInloggen;
            this.LastAdminGid = lastAdminGid;
            this.Naam = naam;
            this.GebruikerGid = gebruikerGid;
            this.GarreraAppsConnectionId = garreraAppsConnectionId;
        }
    }
}
