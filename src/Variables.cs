/*
 * A process-wide singleton that derives and caches the directories the registrar works with, all
 * starting from the folder holding the running assembly. The install directory's parent is the app
 * root. Replacing "AirMount" in the install path gives the DLL install directory, whose parent is
 * the DLL root, and a "dll" subfolder of the install directory holds the DLL sources. Each
 * property caches its value once found, while a failure is logged and returns null without
 * caching, so the next access tries again.
 */
using NLog;
using System;
using System.IO;
using System.Reflection;

namespace AMRegistrar
{
    public class Variables
    {
        private static readonly object instanceLock = new object();
        static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(Variables).Name);

        private static Variables instance;

        static string AIRMOUNT_RESOURCES_FOLDER_NAME = "AirMountResource";
        static string DLL_FOLDER_NAME = "dll";

        string appRootDirectory;
        string appInstallDirectory;
        string dllRootDirectory;
        string dllInstallDirectory;
        string dllSourcesDirectory;

        /// <summary>
        /// Created on first access under instanceLock and then reused, so callers share one set of
        /// cached paths.
        /// </summary>
        public static Variables Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (instanceLock)
                    {
                        instance = new Variables();
                    }
                }
                return instance;
            }
        }

        private Variables() { }

        /// <summary>
        /// The app root is the parent of the install directory: X:\Apps\AirMount\bin gives
        /// X:\Apps\AirMount.
        /// </summary>
        public string AppRootDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(appRootDirectory))
                {
                    // This local shadows the field of the same name and reads through the
                    // property, so the cached install directory is reused.
                    string appInstallDirectory = this.AppInstallDirectory;
                    if (string.IsNullOrEmpty(appInstallDirectory))
                    {
                        logger.Error("FAILED to get app root directory due to app install directory does not exists");
                        return null;
                    }
                    try
                    {
                        string tempAppRootDirectory = Path.GetDirectoryName(appInstallDirectory);
                        if (!Directory.Exists(tempAppRootDirectory))
                        {
                            logger.Error("FAILED to get app root directory due to app install directory does not exists at ({0})", appInstallDirectory);
                            return null;
                        }
                        appRootDirectory = tempAppRootDirectory;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FAILED to get app root directory due to {0}", ex.Message);
                        return null;
                    }
                }
                return appRootDirectory;
            }
        }

        public string AppInstallDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(appInstallDirectory))
                {

                    try
                    {
                        // Same computation as Registrar.AppInstallDirectoryPath, so both classes
                        // start from the same folder.
                        string tempAppInstallDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        if (!Directory.Exists(tempAppInstallDirectory))
                        {
                            logger.Error("FAILED to get app install directory due to directory does not exists at ({0})", tempAppInstallDirectory);
                            return null;
                        }
                        appInstallDirectory = tempAppInstallDirectory;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FAILED to get app install directory due to {0}", ex.Message);
                        return null;
                    }
                }
                return appInstallDirectory;
            }
        }

        public string DllRootDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(dllRootDirectory))
                {
                    string dllInstallDirectory = this.DllInstallDirectory;
                    if (string.IsNullOrEmpty(dllInstallDirectory))
                    {
                        logger.Error("FAILED to get dll root directory due to dll install directory does not exists");
                        return null;
                    }
                    try
                    {
                        // Cleanup scans the subdirectories of this parent folder.
                        string tempDllRootDirectory = Path.GetDirectoryName(dllInstallDirectory);
                        if (!Directory.Exists(tempDllRootDirectory))
                        {
                            logger.Error("FAILED to get dll root directory due to dll install directory does not exists at ({0})", dllInstallDirectory);
                            return null;
                        }
                        dllRootDirectory = tempDllRootDirectory;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FAILED to get dll root directory due to {0}", ex.Message);
                        return null;
                    }
                }
                return dllRootDirectory;
            }
        }

        public string DllInstallDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(dllInstallDirectory))
                {
                    try
                    {
                        string tempAppInstallDirectory = AppInstallDirectory;
                        if (!Directory.Exists(tempAppInstallDirectory))
                        {
                            logger.Error("FAILED to get dll install directory due to directory does not exists at ({0})", tempAppInstallDirectory);
                            return null;
                        }
                        // String.Replace is case-sensitive and replaces every occurrence:
                        // X:\Apps\AirMount\bin becomes X:\Apps\AirMountResource\bin. A path that
                        // does not contain "AirMount" comes back unchanged, so the result is the
                        // install directory itself.
                        dllInstallDirectory = tempAppInstallDirectory.Replace("AirMount", AIRMOUNT_RESOURCES_FOLDER_NAME);

                        // Reading this property creates the directory on disk when it is missing.
                        if (!Directory.Exists(dllInstallDirectory))
                        {
                            Directory.CreateDirectory(dllInstallDirectory);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FAILED to get dll install directory due to {0}", ex.Message);
                        // Clearing the field means a failure after the Replace, for example in
                        // CreateDirectory, is not cached, so the next read recomputes the path.
                        dllInstallDirectory = null;
                        return null;
                    }
                }
                return dllInstallDirectory;
            }
        }

        public string DllSourcesDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(dllSourcesDirectory))
                {
                    try
                    {
                        // Path.Combine throws when AppInstallDirectory is null, and the catch
                        // turns that into a null result.
                        dllSourcesDirectory = Path.Combine(AppInstallDirectory, DLL_FOLDER_NAME);
                        if (!Directory.Exists(dllSourcesDirectory))
                        {
                            logger.Error("DLL sources directory does not exist at {0}", dllSourcesDirectory);
                            // Resetting the field keeps a missing folder from being cached as
                            // found.
                            dllSourcesDirectory = null;
                            return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FAILED to get DLL sources directory due to {0}", ex.Message);
                        return null;
                    }
                }
                return dllSourcesDirectory;
            }
        }
    }
}
