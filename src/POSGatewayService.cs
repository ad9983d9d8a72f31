/*
 * Windows service host: it reads configuration, wraps its event log in a POSLogger and runs a
 * BusinessService with both. The constructor takes the event source and log names from the
 * command-line arguments and creates the source when it is missing. OnStart reports START_PENDING,
 * builds the config and injectables, reports RUNNING and then calls BusinessService.Start. Any
 * failure is logged and Stop is requested. OnStop reports STOP_PENDING, disposes the business
 * service, which releases its HttpClient and watcher, and reports STOPPED.
 */
using POSGatewayService.Constants;
using POSGatewayService.Exceptions;
using POSGatewayService.Infrastructure;
using POSGatewayService.ServiceLogic;
using POSGatewayService.ServiceModels;
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;

namespace POSGatewayService
{
    public class POSGatewayService : ServiceBase
    {
        #region private props

        /// <summary>
        /// Replaced in the constructor by an EventLog whose Source and Log are set there; that same
        /// instance is later shared with BusinessService through POSLogger.
        /// </summary>
        private EventLog _eventLog;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region fabric props

        /// <summary>
        /// Service status setter
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="serviceStatus"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Serice 
        /// </summary>
        private BusinessService BusinessService { get; set; }

        #endregion

        #region ctor
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="args"></param>
        public POSGatewayService(string[] args)
        {
            // Runs first, so the EventLog it creates is overwritten by the one built below.
            InitializeComponent();

            string eventSourceName = "Ixvabex POS Gateway Service";
            string logName = "Ixvabex POS Gateway Service Log";

            // The installer appends the source and then the log name to the service command line.
            // With no arguments, the defaults above stay in place.
            if (args.Length > 0)
            {
                eventSourceName = args[0];
            }

            if (args.Length > 1)
            {
                logName = args[1];
            }

            _eventLog = new EventLog();

            // CreateEventSource runs only when the source is missing, so an existing registration
            // is kept as it is.
            if (!EventLog.SourceExists(eventSourceName))
            {
                EventLog.CreateEventSource(eventSourceName, logName);
            }

            _eventLog.Source = eventSourceName;
            _eventLog.Log = logName;
        }
        #endregion

        #region protected methods

        /// <summary>
        /// The service is runnign on starting
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // dwWaitHint is in milliseconds, so 100000 lets the pending start last up to 100
            // seconds. The other fields stay zero.
            ServiceStatus serviceStatus = new ServiceStatus
            {
                dwCurrentState = ServiceState.SERVICE_START_PENDING,
                dwWaitHint = 100000
            };

            SetServiceStatus(ServiceHandle, ref serviceStatus);
            // Each getter logs its own failure, calls Stop and returns null, so OnStart only has
            // to test for null.
            var serviceConfig = GetServiceConfig();
            var injectables = GetServiceInjectables();

            // Config or injectables are null here if reading them failed, and a stop was already
            // requested, so nothing is built and RUNNING is not reported.
            if (serviceConfig == null || injectables == null)
            {
                return;
            }

            // RUNNING is reported before Start because Start runs the first scan pass and the
            // first health check synchronously on this thread.
            BusinessService = new BusinessService(serviceConfig, injectables);
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            // Only a failure in the first scan pass or in the watcher setup lands here. The health
            // check catches its own errors, and later passes run on tasks.
            try
            {
                BusinessService.Start();
            }
            catch (UserFriendlyException ex)
            {
                _eventLog.WriteEntry($"Business logic error. \n" + ex.Message, EventLogEntryType.Error);
                // Stop runs OnStop, which disposes the BusinessService built above.
                Stop();
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry($"Business logic error. \n" + ex.Message + " \n " + ex.StackTrace, EventLogEntryType.Error);
                Stop();
            }
        }

        /// <summary>
        /// The service is runnign on stoping
        /// </summary>
        protected override void OnStop()
        {
            ServiceStatus serviceStatus = new ServiceStatus
            {
                dwCurrentState = ServiceState.SERVICE_STOP_PENDING,
                dwWaitHint = 100000
            };
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            // Null when OnStart returned before building it.
            BusinessService?.Dispose();

            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        #endregion

        #region helper methods
        /// <summary>
        /// Returns typized services config
        /// </summary>
        /// <returns></returns>
        public ServiceConfig GetServiceConfig()
        {
            // int.Parse throws on a missing or non-numeric setting. That exception and the range
            // checks below all end in the catch.
            try
            {
                var serviceConfig = new ServiceConfig
                {
                    WatchingFolderPath = ConfigurationManager.AppSettings[ServiceConstants.WatchingFolderPath],
                    ClientKey = ConfigurationManager.AppSettings[ServiceConstants.ClientKey],
                    POSLambdaUrl = ConfigurationManager.AppSettings[ServiceConstants.POSLambdaUrl],
                    POSLambdaToken = ConfigurationManager.AppSettings[ServiceConstants.POSLambdaToken],
                    POSLambdaTokenHeaderKey = ConfigurationManager.AppSettings[ServiceConstants.POSLambdaTokenHeaderKey],
                    ScanDelayInMinutes = int.Parse(ConfigurationManager.AppSettings[ServiceConstants.ScanDelayInMinutesKey]),
                    HealthCheckDelayInSeconds = int.Parse(ConfigurationManager.AppSettings[ServiceConstants.HealthCheckDelayInSeconds]),
                    LocationId = int.Parse(ConfigurationManager.AppSettings[ServiceConstants.LocationId])
                };

                // Both delays feed Task.Delay in BusinessService. A zero delay would reschedule at
                // once, and a negative one would make Task.Delay throw.
                if (serviceConfig.ScanDelayInMinutes < 1)
                    throw new UserFriendlyException($"Scan delay cannot be less than 1 minute");

                if (serviceConfig.HealthCheckDelayInSeconds < 1)
                    throw new UserFriendlyException($"Health Check delay cannot be less than 1 second");

                return serviceConfig;
            }
            catch (Exception ex)
            {
                // The null return tells OnStart to skip building the business service, and Stop
                // ends the start.
                _eventLog.WriteEntry("Error occured during config reading. \n " + ex.Message + " \n " + ex.StackTrace, EventLogEntryType.Error);
                Stop();
                return null;
            }
        }

        /// <summary>
        /// Returns typized injectables
        /// </summary>
        /// <returns></returns>
        public ServiceInjectables GetServiceInjectables()
        {
            try
            {
                // Wraps the same EventLog, so BusinessService entries go to the source and log set
                // in the constructor.
                var logger = new POSLogger(_eventLog);
                var injectables = new ServiceInjectables
                {
                    Logger = logger
                };

                return injectables;
            }
            catch (Exception ex)
            {
                _eventLog.WriteEntry("Error occured during injectables setup. \n " + ex.Message + " \n " + ex.StackTrace, EventLogEntryType.Error);
                Stop();
                return null;
            }
        }
        #endregion

        /// <summary>
        /// BusinessService is disposed in OnStop, not here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        { 
            this._eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this._eventLog)).BeginInit();
            // 
            // POSGatewayService
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this._eventLog)).EndInit();

        }

        #endregion
    }
}
