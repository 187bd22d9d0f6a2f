/*
 * Maps an integer blockade code to a Dutch message template. Non-negative codes index a fixed
 * list: entry 0 says the administration is not blocked, and each later entry gives a reason why it
 * is blocked. Negative codes are public constants for access failures: an administration that
 * cannot be found, a user who may not log in, a stored procedure upgrade, an unreachable database
 * server or an invalid database login. GetReason is the one lookup, and any code outside both
 * ranges gets a generic unknown-blockade text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garrera.Gateway.CloudContracts
{
    public static class AdminBlockade
    {
        /// <summary>
        /// Position is the contract: each template's index is its code. Inserting or reordering
        /// entries changes the text that existing codes map to, while appending keeps earlier codes
        /// intact. Each template keeps a '{0}' placeholder for the administration name, and
        /// GetReason leaves it unfilled.
        /// </summary>
        static readonly List<string> AdministratieGeblokkeerd = new List<string>() { "Administratie '{0}' is niet geblokkeerd.",
                                                                                        "Administratie '{0}' is geblokkeerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat deze wordt aangemaakt.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat een boekjaar wordt afgesloten.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat een boekjaar wordt verwijderd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat de basisvaluta wordt gewijzigd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat programma 'aansluiten boekjaar' actief is.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat de Euro wordt ingesteld.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat een of meer valuta's naar de Euro worden geconverteerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat deze naar een hogere versie wordt bijgewerkt.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat deze wordt gekopiëerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat deze wordt herindexeerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat deze wordt gecontroleerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat een boekjaar wordt geïmporteerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat er een herwaardering wordt uitgevoerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat het journaal wordt hersteld.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat de code wordt gewijzigd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat stamgegevens worden overgenomen.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat deze wordt gereorganiseerd.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat er een backup van wordt gemaakt.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat externe toegang wordt verleend.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat de logfile wordt verkleind.",
                                                                                        "Administratie '{0}' is geblokkeerd omdat de licentie is verlopen."};

        /// <summary>
        /// None is 0, which GetReason resolves to the first list entry (the not-blocked text)
        /// rather than to a message of its own.
        /// </summary>
        public static int None = 0;
        /// <summary>
        /// The negative codes -1 to -5 cannot collide with list indices, because the list branch
        /// accepts only values from 0 upward.
        /// </summary>
        public static int AdminNotFoundOrInaccessable = -1;
        /// <summary>
        /// Like the list entries, this text has a '{0}' placeholder. The other negative-code texts
        /// have no braces, so a caller that always applies string.Format with the name gets them
        /// back unchanged.
        /// </summary>
        static string AdminNotFoundText = "Administratie '{0}' is niet gevonden of niet toegankelijk";
        public static int UserHasNoAccess = -2;
        static string GebruikerMagNietInloggenText = "Gebruiker mag niet inloggen";
        public static int StoredProcedureUpdateInProgress = -3;
        static string StoredProcedureUpdateInProgressText = "Stored procedures worden momenteel geupgraded.";
        public static int DatabaseServerInaccessable = -4;
        static string DatabaseServerInaccessableText = "De Garrera database server is momenteel niet toegankelijk.";
        public static int DatabaseLoginInvalid = -5;
        static string DatabaseLoginInvalidText = "De administratie is niet toegankelijk, deze moet waarschijnlijk nog geconverteerd worden.";
        static string OnbekendeBlokkadeText = "Onbekende blokkade";

        /// <summary>
        /// Tests the list range first, then each negative constant in turn, and returns the raw
        /// template; the caller substitutes the name. For example, 3 returns the fourth list entry
        /// and -3 returns the stored-procedure text. The list has 23 entries, so 23 (the list
        /// length) or -6 falls through to the unknown text.
        /// </summary>
        public static string GetReason(int blokkade)
        {
            // The upper bound uses Count, so appending a template makes its index a valid code
            // without any change here.
            if (blokkade >= 0 && blokkade < AdministratieGeblokkeerd.Count)
            {
                return AdministratieGeblokkeerd[blokkade];
            }
            else if (blokkade == AdminNotFoundOrInaccessable)
            {
                return AdminNotFoundText;
            }
            else if (blokkade == UserHasNoAccess)
            {
                return GebruikerMagNietInloggenText;
            }
            else if (blokkade == StoredProcedureUpdateInProgress)
            {
                return StoredProcedureUpdateInProgressText;
            }
            else if (blokkade == DatabaseServerInaccessable)
            {
                return DatabaseServerInaccessableText;
            }
            else if (blokkade == DatabaseLoginInvalid)
            {
                return DatabaseLoginInvalidText;
            }
            // Reached for every code that is neither a list index nor one of the five negative
            // constants.
            return OnbekendeBlokkadeText;
        }
    }
}
