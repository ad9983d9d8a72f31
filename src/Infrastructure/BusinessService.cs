using Newtonsoft.Json;
using POSGatewayService.Constants;
using POSGatewayService.Dtos;
using POSGatewayService.Exceptions;
using POSGatewayService.Helpers;
using POSGatewayService.ServiceLogic.Dto;
using POSGatewayService.ServiceModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net;

namespace POSGatewayService.Infrastructure
{
    /// <summary>
    /// Moves exports from the watched folder into a Temp folder beside the executable and posts
    /// each one to /sync. Each file is deleted only after a success response, and /ping is sent on
    /// its own timer.
    /// </summary>
    public class BusinessService : IDisposable
    {
        #region fabric props

        /// <summary>
        /// Watcher for files event
        /// </summary>
        public FileSystemWatcher Watcher { get; set; }
        #endregion

        #region private props

        private readonly ServiceConfig _serviceConfig;
        private readonly ServiceInjectables _serviceInjectables;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Taken by a scan pass and by a watcher event, so that they never move or send the same
        /// file at once
        /// </summary>
        private readonly object _filesLock = new object();
        #endregion

        #region ctor
        public BusinessService(ServiceConfig serviceConfig, ServiceInjectables serviceInjectables)
        {
            _serviceConfig = serviceConfig;
            _serviceInjectables = serviceInjectables;
            // A single HttpClient serves every request and is disposed with the service.
            _httpClient = new HttpClient();
        }
        #endregion

        #region public methods

        /// <summary>
        /// Entry method for starting service main logic
        /// </summary>
        public void Start()
        {
            _serviceInjectables.Logger.WriteEntry("Scanning for old files...", EventLogEntryType.Warning);

            // The first scan runs inline, so files already waiting are moved and sent before the
            // watcher starts. An exception in this scan reaches OnStart.
            ScanExistedFilesPeriodically();

            StartWatching();

            // The first ping also runs inline. Later scans and pings run as thread-pool
            // continuations.
            SendHealthCheckPeriodically();
        }

        /// <summary>
        /// Sync all old existed files periodically
        /// </summary>
        public void ScanExistedFilesPeriodically()
        {
            try
            {
                lock (_filesLock)
                {
                    // A file is moved before any send, so a failed send leaves it in Temp for the next
                    // pass.
                    MoveAllFilesToTempFolder();

                    SyncAllFilesWithDB();
                }
            }
            finally
            {
                // Each pass schedules the next one when it finishes, even one that failed. A failed
                // scheduled pass is logged here; a failed first pass reaches OnStart. For example,
                // ScanDelayInMinutes 5 gives a pass every 5 minutes plus the duration of the pass
                // itself.
                TimeSpan delay = TimeSpan.FromMinutes(_serviceConfig.ScanDelayInMinutes);
                Task.Delay(delay).ContinueWith(t => ScanExistedFilesPeriodically())
                    .ContinueWith(t => _serviceInjectables.Logger.WriteEntry(t.Exception.InnerException.Message, EventLogEntryType.Error), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Sends health check
        /// </summary>
        public void SendHealthCheckPeriodically()
        {
            try
            {
                var healthCheckDto = new HealthCheckDto
                {
                    ClientId = _serviceConfig.ClientKey,
                    ApiKey = _serviceConfig.POSLambdaToken,
                    Location = $"{_serviceConfig.LocationId}",
                    Type = "POS-WindowsService",
                    PingTime = DateTime.UtcNow
                };
                var contentPost = new StringContent(JsonConvert.SerializeObject(healthCheckDto), Encoding.UTF8, "application/json");

                var message = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(_serviceConfig.POSLambdaUrl + "/ping"),
                    Headers = { { _serviceConfig.POSLambdaTokenHeaderKey, _serviceConfig.POSLambdaToken } },
                    Content = contentPost
                };

                // Sets TLS 1.2 process-wide before each request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (message)
                using (var response = _httpClient.SendAsync(message).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = response.Content.ReadAsStringAsync().Result;
                        throw new Exception(error);
                    }
                }
            }
            catch (Exception ex)
            {
                // A transport failure is told apart by the inner exception's message text. Only
                // the log entry differs.
                if (ex.InnerException?.Message == "An error occurred while sending the request.")
                {
                    _serviceInjectables.Logger.WriteEntry($"Bad connection. Error occured during health check request", EventLogEntryType.Error);
                    return;
                }

                _serviceInjectables.Logger.WriteEntry($"Error occured during health check request", EventLogEntryType.Error);
            }
            finally
            {
                // The finally block reschedules even after a failure, so pings continue. For
                // example, 30 gives one ping every 30 s plus the request time.
                TimeSpan delay = TimeSpan.FromSeconds(_serviceConfig.HealthCheckDelayInSeconds);
                Task.Delay(delay).ContinueWith(t => SendHealthCheckPeriodically());
            }
        }

        /// <summary>
        /// Starts watching for file changes
        /// </summary>
        public void StartWatching()
        {
            _serviceInjectables.Logger.WriteEntry("Watching started", EventLogEntryType.Information);

            // Subdirectories are watched, but the startup scan reads only the top-level folder.
            Watcher = new FileSystemWatcher(_serviceConfig.WatchingFolderPath)
            {
                IncludeSubdirectories = true,
                EnableRaisingEvents = true,
                Filter = ServiceConstants.XML_Pattern,
                NotifyFilter = NotifyFilters.FileName
            };

            // Created and Renamed share one handler, so renaming a file into the *.xml filter
            // counts as a new file.
            Watcher.Created += FileRenamedOrCreated;
            Watcher.Renamed += FileRenamedOrCreated;
            Watcher.Error += OnError;
        } 
        #endregion

        #region private methods
        /// <summary>
        /// Fired when the new file is created or found
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="fileEvent"></param>
        private void FileRenamedOrCreated(object sender, FileSystemEventArgs fileEvent)
        {
            // Runs on a watcher thread. The file is moved before sending so the send works from
            // the Temp copy. A file that a scan took first is skipped. One that can't be moved yet
            // is logged and left in place, for the next scan if it is at the top level.
            try
            {
                lock (_filesLock)
                {
                    if (!File.Exists(fileEvent.FullPath))
                        return;

                    var tempFilePath = MoveFileToTempFolder(fileEvent.FullPath);

                    SyncFileWithDB(tempFilePath);
                }
            }
            catch (Exception ex)
            {
                _serviceInjectables.Logger.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Moves file to a Temp folder
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private string MoveFileToTempFolder(string filePath)
        {
            var tempFolderPath = DirectoryHelper.GetTempFolderPath();

            // A random name avoids clashes in Temp between exports with the same name. Keeping the
            // extension lets the *.xml scan find the copy.
            var fileName = System.IO.Path.GetRandomFileName() + Path.GetExtension(filePath);
            var tempFilePath = tempFolderPath + @"\" + fileName;

            // Copies, then deletes. A file that its writer still holds open fails the exclusive open
            // and is not copied. If the delete throws, the Temp copy remains and the exception
            // reaches the caller.
            using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None)) { }
            System.IO.File.Copy(filePath, tempFilePath);
            System.IO.File.Delete(filePath); // cause no need anymore

            return tempFilePath;
        }

        /// <summary>
        /// Moves all source folder files to Temp folder
        /// </summary>
        private void MoveAllFilesToTempFolder()
        {
            // The folder is created here so the watcher can be built on it afterwards.
            // FileSystemWatcher throws for a missing directory.
            DirectoryHelper.CreateDirectoryIfNotExist(_serviceConfig.WatchingFolderPath);

            // Reads the top level only, unlike the watcher.
            var filePaths = Directory.GetFiles(_serviceConfig.WatchingFolderPath, ServiceConstants.XML_Pattern).ToList();
            foreach (var filePath in filePaths)
            {
                MoveFileToTempFolder(filePath);
            }
        }

        /// <summary>
        /// Sync new file with DB
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private SyncFileResultEnum SyncFileWithDB(string filePath)
        {
            // Returns a result instead of throwing, so the batch loop can decide whether to
            // continue.
            try
            {
                var posEntity = ParseXMLToEntity(filePath);
                var serializedEntity = JsonConvert.SerializeObject(posEntity);

                var contentPost = new StringContent(serializedEntity, Encoding.UTF8, "application/json");

                var message = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(_serviceConfig.POSLambdaUrl + $"/sync"),
                    Headers = { { _serviceConfig.POSLambdaTokenHeaderKey, _serviceConfig.POSLambdaToken } },
                    Content = contentPost
                };

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (message)
                using (var response = _httpClient.SendAsync(message).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = response.Content.ReadAsStringAsync().Result;
                        throw new Exception(error);
                    }
                }

                // Deleted only after a success status. Any failure leaves the file in Temp for the
                // next scan.
                File.Delete(filePath); // cause the file is already synced

                return SyncFileResultEnum.Successul;
            }
            catch (Exception ex)
            {
                if (ex.InnerException?.Message == "An error occurred while sending the request.")
                {
                    _serviceInjectables.Logger.WriteEntry($"Bad connection. Error occured during synchronization", EventLogEntryType.Error);
                    return SyncFileResultEnum.BadConnectionError;
                }

                // Parse errors and non-success responses are logged and the file is kept.
                _serviceInjectables.Logger.WriteEntry(ex.Message, EventLogEntryType.Error);
                return SyncFileResultEnum.AnotherError;
            }


        }

        /// <summary>
        /// Parses xml files to the entity
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private POSEntity ParseXMLToEntity(string filePath)
        {
            try
            {
                var posEntity = new POSEntity();

                var xmlFile = GetNormalizedXMLFile(filePath);

                // The root element must be Transaction, with exactly one TransNumber and one
                // OpenDate child. Otherwise Single throws.
                string transNumber = xmlFile
                    .Elements("Transaction").Single()
                    .Elements("TransNumber").Single().Value;
                // For example, "00123" gives 123. A non-numeric value leaves TransNumber at 0
                // without failing.
                if (Int32.TryParse(transNumber, out int transNumberInt))
                {
                    posEntity.TransNumber = transNumberInt;
                }

                string openDate = xmlFile
                    .Elements("Transaction").Single()
                    .Elements("OpenDate").Single().Value;

                posEntity.LocationId = _serviceConfig.LocationId;

                // Parsed with the current culture. An unparseable date leaves DateTime.MinValue.
                if (DateTime.TryParse(openDate, out DateTime openDateTime))
                {
                    posEntity.OpenDate = openDateTime;
                }

                // The whole document goes into RawsData as re-serialised by XDocument, without the
                // XML declaration.
                posEntity.RawsData = xmlFile.ToString();

                return posEntity;
            }
            catch (Exception ex)
            {
                // Every failure, including one from loading, is rethrown with the file path.
                throw new UserFriendlyException($"Error occured during fixing xml data for " + filePath + " \n " + ex.Message);
            }
        }

        /// <summary>
        /// Returns normalized xml file
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private XDocument GetNormalizedXMLFile(string filePath)
        {
            try
            {
                XDocument xdoc = XDocument.Load(filePath);
                return xdoc;
            }
            catch (Exception ex)
            {
                throw new UserFriendlyException($"Error occured during fixing xml data for " + filePath + " \n " + ex.Message);
            }
        }

        /// <summary>
        /// Syncs all Temp folder files to the DB
        /// </summary>
        private void SyncAllFilesWithDB()
        {
            var tempFolderPath = DirectoryHelper.GetTempFolderPath();

            // Files are taken in the order Directory.GetFiles returns them.
            var filePaths = Directory.GetFiles(tempFolderPath, ServiceConstants.XML_Pattern).ToList();
            foreach (var filePath in filePaths)
            {
                var result = SyncFileWithDB(filePath);
                // A connection failure ends this pass, and the remaining files wait for the next
                // one. Other errors move on to the next file.
                if (result == SyncFileResultEnum.BadConnectionError)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Events on Error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnError(object sender, ErrorEventArgs e)
        {
            var ex = e.GetException();

            // Logs the watcher's error, such as a buffer overflow. Top-level files whose events
            // were lost are taken by the next scan.
            _serviceInjectables.Logger.WriteEntry(ex.Message, EventLogEntryType.Error);
        }
        #endregion

        public void Dispose()
        {
            _httpClient.Dispose();
            // Watcher is null if Start failed before StartWatching.
            Watcher?.Dispose();
        }
    }
}
