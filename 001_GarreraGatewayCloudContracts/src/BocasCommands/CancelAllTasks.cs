namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    /// <summary>
    /// To stop al processing of Process
    /// </summary>
    public class CancelAllTasks : BocasCommandBase
    {
        /// <summary>
        /// Parameterless, like the other cancel commands.
        /// </summary>
        public CancelAllTasks()
        {
        }
    }
}
