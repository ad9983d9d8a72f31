/*
 * Forwards each message and entry type to the EventLog passed to its constructor. The service host
 * passes its own log, so BusinessService entries share that source and log.
 */
using System.Diagnostics;

namespace POSGatewayService.ServiceLogic
{
    public class POSLogger
    {
        #region private props

        private readonly EventLog _eventLog;

        #endregion

        #region ctor
        public POSLogger(EventLog eventLog)
        {
            _eventLog = eventLog;
        }
        #endregion

        #region public methods
        public void WriteEntry(string message, EventLogEntryType eventLogEntryType)
        {
            _eventLog.WriteEntry(message, eventLogEntryType);
        }
        #endregion
    }
}
