/*
 * Command naming one API set by an identifier that is fixed at construction.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class LoadApiSet : BocasCommandBase
    {
        public LoadApiSet(string apiSetId)
        {
            ApiSetId = apiSetId;
        }
        public string ApiSetId { get; }

    }
}
