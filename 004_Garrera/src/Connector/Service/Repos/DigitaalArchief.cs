/*
 * Holds the Id and Bestandsnaam of one digital archive row, as returned by DigitaalArchiefRepo.
 */
namespace Garrera.Connector.Service.Repos
{
    internal class DigitaalArchief
    {
        public int Id { get; }

        public string Bestandsnaam { get; }

        public DigitaalArchief(int id, string bestandsnaam)
        {
            Id = id;
            Bestandsnaam = bestandsnaam;
        }
    }
}
