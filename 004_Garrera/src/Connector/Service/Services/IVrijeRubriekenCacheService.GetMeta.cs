using Garrera.Proxy.Service.Repos;
using System.Collections.Generic;

namespace Garrera.Connector.Service.Services
{
    /// <summary>
    /// Describes one custom field. The constants are the values expected in Type.
    /// </summary>
    public class VrijeRubriekMeta
    {
        public const int qcVR_Tekst = 0;   // Text
        public const int qcVR_Getal = 1;   // Number
        public const int qcVR_Datum = 2;   // Date
        public const int qcVR_Tijd = 3;   // Time
        public const int qcVR_Checkbox = 4;   // CheckBox
        public const int qcVR_Selectie = 5;   // List
        public const int qcVR_MailTo = 6;   // Mail
        public const int qcVR_WWW = 7;   // WWW
        public const int qcVR_Bestand = 8;   // File
        public const int qcVR_Telefoon = 9;   // Phone

        public string Bestand { get; set; }
        public int GroepId { get; set; }
        public int SubGroepId { get; set; }
        public int Type { get; set; }
        public string Veldnaam { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Read as a short, because VrDecimalen is fetched with GetFieldValue&lt;short&gt;.
        /// </summary>
        public int Decimalen { get; internal set; }

        /// <summary>
        /// Gives Label_Veldnaam, for example "Kleur_Vr1".
        /// </summary>
        public override string ToString()
        {
            return Label + "_" + Veldnaam;
        }
    }

    /// <summary>
    /// The list starts empty, so a table without rows caches an empty list rather than null.
    /// </summary>
    public class VrijeRubriekenMetaCache
    {
        public System.DateTime ExpiryTime { get; set; }
        public List<VrijeRubriekMeta> VrijeRubrieken { get; set; } = new List<VrijeRubriekMeta>();
    }
    internal partial interface IVrijeRubriekenCacheService
    {
        /// <summary>
        /// Returns the cached list instance itself, so changes a caller makes are seen by later
        /// callers until the entry expires. The caller passes in and keeps ownership of the repo
        /// used for any lookup.
        /// </summary>
        List<VrijeRubriekMeta> GetMeta(StoredProcCallingRepo repo, string adminCode);
    }
}
