/*
 * Bundles the configuration, monitoring, task board, data and inspector channels, image resizer
 * and several cache services into one mutable object that is passed along as a unit. Worker hands
 * it to each conversation and closes its data and inspector channels when that conversation ends.
 */
using Garrera.Connector.DataChannel;
using Garrera.Connector.MonitorChannel;
using Garrera.Connector.Repos;
using Garrera.Connector.Services;
using Garrera.Connector.Tasks;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;

namespace Garrera.Connector
{
	internal class OperationalContext
	{
		public OperationalContext(
            IConfiguration config, 
            IProxyMonitor monitor,
            IMonitorManager monitorManager,
            TaskBoard taskBoard, 
            DataChannelsToPuerto postOffice, 
			InspectorChannelDictionary inspectorChannels,
			IImageResizer imageResizer)
		{
			Config = config;
			Monitor = monitor;
            TaskBoard = taskBoard;
            DataChannelsToPuerto = postOffice;
            InspectorChannels = inspectorChannels;
            MonitorManager = monitorManager;
            ImageResizer = imageResizer;
        }

        public IConfiguration Config { get; set; }
		public IProxyMonitor Monitor { get; set; }
        /// <summary>
        /// The constructor does not set RepositoryFactory or the four cache-service properties
        /// below. They stay null until a caller assigns them through their public setters.
        /// </summary>
        public IRepositoryFactory RepositoryFactory { get; set; }
        public IImageResizer ImageResizer { get; set; }
        public TaskBoard TaskBoard { get; set; }
        public IGarreraUserRightsCacheService GarreraUserRights { get; set; }
        public IVrijeRubriekenCacheService VrijeRubriekenService { get; set; }
        public IVrijeRubriekenCacheServiceV2 VrijeRubriekenService2 { get; set; }
        public IVastegegevensCacheService VastegegevensCacheService { get; set; }
        public DataChannelsToPuerto DataChannelsToPuerto { get; set; }
        public InspectorChannelDictionary InspectorChannels { get; set; }
        /// <summary>
        /// Unlike the other properties, only the constructor can assign this one.
        /// </summary>
        public IMonitorManager MonitorManager { get; private set; }
    }
}
