using POSGatewayService.Constants;
using System.IO;
using System.Reflection;

namespace POSGatewayService.Helpers
{
    /// <summary>
    /// Temp lives beside the executable, not in the system temp folder.
    /// </summary>
    public static class DirectoryHelper
    {
        /// <summary>
        /// Creates a directory if the given path does not exist
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public static void CreateDirectoryIfNotExist(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                // Missing parent directories are created too.
                Directory.CreateDirectory(directoryPath);
            }
        }

        /// <summary>
        /// Returns path to *.exe
        /// </summary>
        /// <returns></returns>
        public static string GetServiceLocation()
        {
            // The entry assembly is the service executable, so Temp follows the install location.
            var assemblyLocation = System.Reflection.Assembly.GetEntryAssembly().Location;
            var fullPath = Path.GetDirectoryName(assemblyLocation);

            return fullPath;
        }

        /// <summary>
        /// Returns Temp folder path
        /// </summary>
        /// <returns></returns>
        public static string GetTempFolderPath()
        {
            // For example, a service in C:\Svc gives C:\Svc\Temp. The folder is created on any
            // call if it is missing.
            var tempFolderPath = $"{GetServiceLocation()}" + @"\" + $"{ServiceConstants.TempFolderName}";
            CreateDirectoryIfNotExist(tempFolderPath);

            return tempFolderPath;
        }
    }
}
