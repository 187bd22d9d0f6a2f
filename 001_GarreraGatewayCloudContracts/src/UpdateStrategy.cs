namespace Garrera.Gateway.CloudContracts
{
    /// <summary>
    /// How an agent is brought to a new version.
    /// </summary>
    public enum UpdateStrategy
    {
        RemoteUpdateTask,
        SelfUpdater
    }
}
