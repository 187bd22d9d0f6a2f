namespace Garrera.Gateway.Configuration
{
    /// <summary>
    /// Configuration that the Gateway applications use.
    /// This is the official location for the Garrera.Gateway Configuraiton.
    /// </summary>
    public enum GatewayConfigs
    {
        #region Configuration Related 

        #region Components 

        /// <summary>
        /// The cloud services EnvironmentName value. ex PROD
        /// </summary>
        EnvironmentName,

        /// <summary>
        /// The cloud services ResourceGroupName value.
        /// </summary>
        ResourceGroupName,

        /// <summary>
        /// The cloud services DeploymentScript value.
        /// </summary>
        DeploymentScript,

        /// <summary>
        /// The cloud services SubscriptionId value.
        /// </summary>
        SubscriptionId,

        /// <summary>
        /// The cloud services SubscriptionName value.
        /// </summary>
        SubscriptionName,

        /// <summary>
        /// The cloud services AppServicePlanInstances value.
        /// </summary>
        AppServicePlanInstances,

        /// <summary>
        /// The cloud services CosmosDbPrimaryMasterKey value.
        /// </summary>
        CosmosDbPrimaryMasterKey,

        /// <summary>
        /// The cloud services CosmosDocumentEndpoint value.
        /// </summary>
        CosmosDocumentEndpoint,

        /// <summary>
        /// The cloud services ServiceBusKaartje value.
        /// </summary>
        ServiceBusKaartje,

        /// <summary>
        /// The cloud services BocasEndpoint value.
        /// </summary>
        BocasEndpoint,

        /// <summary>
        /// The cloud services PuertoEndpoint value.
        /// </summary>
        PuertoEndpoint,

        /// <summary>
        /// The cloud services MesaEndpoint value.
        /// </summary>
        MesaEndpoint,

        /// <summary>
        /// The cloud services KISEndpoint value.
        /// </summary>
        KISEndpoint,

        /// <summary>
        /// The cloud services TriFact365ApiEndpoint value.
        /// </summary>
        TriFact365ApiEndpoint,

        /// <summary>
        /// The cloud services ApplicationInsightInstrumentationKeyProxy value.
        /// </summary>
        ApplicationInsightInstrumentationKeyProxy,

        /// <summary>
        /// The cloud services ApplicationInsightInstrumentationKeyGateway value.
        /// </summary>
        ApplicationInsightInstrumentationKeyGateway,

        /// <summary>
        /// The cloud services BlobStorageConnectionString value.
        /// </summary>
        BlobStorageConnectionString,

        /// <summary>
        /// The cloud services GatewayStorageConnectionString value.
        /// </summary>
        GatewayStorageConnectionString,

        /// <summary>
        /// The cloud services AzureWebJobsDashboard value.
        /// </summary>
        AzureWebJobsDashboard,

        /// <summary>
        /// The cloud services AzureWebJobsStorage value.
        /// </summary>
        AzureWebJobsStorage,

        /// <summary>
        /// The cloud services EventStoreConnectionString value.
        /// </summary>
        EventStoreConnectionString,

        /// <summary>
        /// The cloud services EventHubRootManageConnectionString value.
        /// </summary>
        EventHubRootManageConnectionString,

        /// <summary>
        /// The cloud services EventHubBocasName value.
        /// </summary>
        EventHubBocasName,

        /// <summary>
        /// Specifies the amount of time to wait for the reply queue
        /// to have a message (asynchronous only)
        /// </summary>
        ReplyTimeoutInSeconds,

        /// <summary>
        /// The cloud services GarreraDatabaseServerName value.
        /// </summary>
        GarreraDatabaseServerName,

        /// <summary>
        /// The cloud services GarreraDatabasePath value.
        /// </summary>
        GarreraDatabasePath,

        /// <summary>
        /// The cloud services Garrera5Username value.
        /// </summary>
        Garrera5Username,

        /// <summary>
        /// The cloud services Garrera5Password value.
        /// </summary>
        Garrera5Password,

        /// <summary>
        /// The cloud services LicentieNr value.
        /// </summary>
        LicentieNr,


        /// <summary>
        /// The cloud services Admincode value.
        /// </summary>
        Admincode,

        /// <summary>
        /// The cloud services LoginMode value.
        /// </summary>
        LoginMode,

        /// <summary>
        /// The cloud services ProxyLogOutput value.
        /// </summary>
        ProxyLogOutput,

        /// <summary>
        /// The cloud services PhoneToPremisesKeyValue value.
        /// </summary>
        PhoneToPremisesKeyValue,

        /// <summary>
        /// The cloud services PremisesToPhoneKeyValue value.
        /// </summary>
        PremisesToPhoneKeyValue,

        /// <summary>
        /// The cloud services ApiProcessorDienstenKeyValue value.
        /// </summary>
        ApiProcessorDienstenKeyValue,

        /// <summary>
        /// The cloud services EnableStatisticsPuerto value.
        /// </summary>
        EnableStatisticsPuerto,

        /// <summary>
        /// The cloud services NoAutomaticUpdate value.
        /// </summary>
        NoAutomaticUpdate,

        /// <summary>
        /// The cloud services WebSocketReceiveTimeoutInSeconds value.
        /// </summary>
        WebSocketReceiveTimeoutInSeconds,

        /// <summary>
        /// The cloud services EnableRequestBodyLogging value.
        /// </summary>
        EnableRequestBodyLogging,

        /// <summary>
        /// The cloud services EnableReponseBodyLogging value.
        /// </summary>
        EnableReponseBodyLogging,

        /// <summary>
        /// The cloud services GitCloneFolder value.
        /// </summary>
        GitCloneFolder,

        /// <summary>
        /// The cloud services GitRepository value.
        /// </summary>
        GitRepository,

        /// <summary>
        /// The cloud services GitUser value.
        /// </summary>
        GitUser,

        /// <summary>
        /// The cloud services GitToken value.
        /// </summary>
        GitToken,

        /// <summary>
        /// The PingMessage value. It equals with the response message of ping command.
        /// </summary>
        PingMessage,

        /// <summary>
        /// The agent inspector url endpoint
        /// </summary>
        AgentInspectorEndpoint,

        /// <summary>
        /// Quadrant external machine's public ip address for bridgin
        /// </summary>
        QuadrantExternalIp,

        /// <summary>
        /// The signing private key for generation of Supervisor api tokens
        /// </summary>
        JWTSigningPrivateKey,

        /// <summary>
        /// The public key for validating signed Supervisor api tokens
        /// </summary>
        JWTSigningPublicKey,

        #endregion

        #endregion
    }
}
