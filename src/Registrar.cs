/*
 * Registers and unregisters the AirMount executable and its namespace-extension DLL by running
 * helper tools and judging what they print. Paths are resolved lazily by properties that cache a
 * value only once the file or directory is found, so a missing item is logged and looked up again
 * on the next access. Register copies DLLs from the sources directory given by Variables into the
 * DLL install directory, then runs the x86 registration tool and, on a 64-bit OS, the x64 one as
 * well. Unregister undoes both steps, and Cleanup unregisters and deletes sibling DLL directories.
 * Every tool runs through ExecuteProcess, which returns standard output and reports problems
 * through its error argument.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AMRegistrar
{
    class Registrar
    {
        static Logger logger = NLog.LogManager.GetLogger("Registrar");

        const string REGASM_TOOL_X86 = @"RegAsm_x86.exe";
        const string REGASM_TOOL_X64 = @"RegAsm_x64.exe";
        const string AIRMOUNT_EXE = @"AirMount.exe";

        const string EZ_NS_REGISTER_TOOL_X86 = @"RegisterExtensionDotNet40_x86.exe";
        const string EZ_NS_REGISTER_TOOL_X64 = @"RegisterExtensionDotNet40_x64.exe";

        const string EZ_NS_DLL = @"LogicNP.EZNamespaceExtensions.dll";
        const string AIRMOUNT_NS_DLL = @"AirMount.dll";

        #region Private Variables
        string appInstallDirectoryPath;
        string regAsmToolPath;
        string airMountExePath;
        string ezNSDLLPath;
        string airMountNSDLLPath;

        /// <summary>
        /// This is the directory holding the running assembly, the same computation as
        /// Variables.AppInstallDirectory. It returns null when the directory cannot be resolved or
        /// does not exist.
        /// </summary>
        string AppInstallDirectoryPath
        {
            get
            {
                if (string.IsNullOrEmpty(appInstallDirectoryPath))
                {
                    try
                    {
                        string tempAppInstallDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        if (!Directory.Exists(tempAppInstallDirectoryPath))
                        {
                            logger.Error("FAILED to construct AppInstallDirectoryPath due to directory does not exists at ({0})", tempAppInstallDirectoryPath);
                            return null;
                        }
                        appInstallDirectoryPath = tempAppInstallDirectoryPath;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("FAILED to construct AppInstallDirectoryPath due to {0}", ex.Message);
                        return null;
                    }
                }
                return appInstallDirectoryPath;
            }
        }

        /// <summary>
        /// Picks the x64 RegAsm copy on a 64-bit OS and the x86 one otherwise, whatever the bitness
        /// of this process. A null result, when the chosen file is absent, makes ExecuteProcess
        /// return at once with "Invalid paramater" in its error.
        /// </summary>
        string RegAsmToolPath
        {
            get
            {
                if (string.IsNullOrEmpty(regAsmToolPath))
                {
                    if (string.IsNullOrEmpty(AppInstallDirectoryPath))
                    {
                        logger.Error("FAILED to construct RegAsmToolPath due to app install dir path is null");
                        return null;
                    }
                    string tool_path = string.Empty;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        tool_path = Path.Combine(AppInstallDirectoryPath, REGASM_TOOL_X64);
                    }
                    else
                    {
                        tool_path = Path.Combine(AppInstallDirectoryPath, REGASM_TOOL_X86);
                    }

                    if (!File.Exists(tool_path))
                    {
                        logger.Error("FAILED to construct RegAsmToolPath due to file does not exists at ({0})", tool_path);
                        return null;
                    }

                    regAsmToolPath = tool_path;
                }
                return regAsmToolPath;
            }
        }

        /// <summary>
        /// As with the other path properties, a null result is not cached, so each access checks
        /// the disk again and logs again.
        /// </summary>
        string AirMountExePath
        {
            get
            {
                if (string.IsNullOrEmpty(airMountExePath))
                {
                    if (string.IsNullOrEmpty(AppInstallDirectoryPath))
                    {
                        logger.Error("FAILED to construct AirMountExePath due to app install dir path is null");
                        return null;
                    }
                    string exe_path = Path.Combine(AppInstallDirectoryPath, AIRMOUNT_EXE);

                    if (!File.Exists(exe_path))
                    {
                        logger.Error("FAILED to construct AirMountExePath due to file does not exists at ({0})", exe_path);
                        return null;
                    }

                    airMountExePath = exe_path;
                }
                return airMountExePath;
            }
        }

        /// <summary>
        /// This resolves the EZ namespace DLL beside this assembly, not in the DLL install
        /// directory that the registration methods use.
        /// </summary>
        string EZNSDLLPath
        {
            get
            {
                if (string.IsNullOrEmpty(ezNSDLLPath))
                {
                    if (string.IsNullOrEmpty(AppInstallDirectoryPath))
                    {
                        logger.Error("FAILED to construct EZNSDLLPath due to app install dir path is null");
                        return null;
                    }
                    string dll_path = Path.Combine(AppInstallDirectoryPath, EZ_NS_DLL);

                    if (!File.Exists(dll_path))
                    {
                        logger.Error("FAILED to construct EZNSDLLPath due to file does not exists at ({0})", dll_path);
                        return null;
                    }

                    ezNSDLLPath = dll_path;
                }
                return ezNSDLLPath;
            }
        }

        /// <summary>
        /// This is also resolved beside this assembly. The Register and Unregister error messages
        /// log this path, while the DLL that is actually registered is the copy in
        /// Variables.DllInstallDirectory.
        /// </summary>
        string AirMountNSDLLPath
        {
            get
            {
                if (string.IsNullOrEmpty(airMountNSDLLPath))
                {
                    if (string.IsNullOrEmpty(AppInstallDirectoryPath))
                    {
                        logger.Error("FAILED to construct AirMountNSDLLPath due to app install dir path is null");
                        return null;
                    }
                    string dll_path = Path.Combine(AppInstallDirectoryPath, AIRMOUNT_NS_DLL);

                    if (!File.Exists(dll_path))
                    {
                        logger.Error("FAILED to construct AirMountNSDLLPath due to file does not exists at ({0})", dll_path);
                        return null;
                    }

                    airMountNSDLLPath = dll_path;
                }
                return airMountNSDLLPath;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The DLL step runs only after the EXE has registered. Outcomes are only logged, and the
        /// method returns nothing.
        /// </summary>
        public void Register()
        {
            if (!RegisterAirMountEXE())
            {
                logger.Error("FAILED to register AirMount EXE at {0}", AirMountExePath);
                return;
            }

            if (!RegisterAirMountNamespaceDLL())
            {
                logger.Error("FAILED to register AirMount NS DLL at {0}", AirMountNSDLLPath);
            }
        }

        /// <summary>
        /// Unlike Register, both steps run even when the first fails. The DLL is unregistered from
        /// the current install directory only, and copies in other directories are handled by
        /// Cleanup.
        /// </summary>
        public void Unregister()
        {
            // unregister AM exe
            if (!UnregisterAirMountEXE())
            {
                logger.Error("FAILED to unregister AirMount EXE at {0}", AirMountExePath);
            }

            // unregister AM dll
            if (!UnregisterAirMountNamespaceDLL(Variables.Instance.DllInstallDirectory))
            {
                logger.Error("FAILED to unregister AirMount NS DLL at {0}", AirMountNSDLLPath);
            }
        }

        /// <summary>
        /// Walks the entries directly under DllRootDirectory, the parent of the install directory,
        /// skipping plain files and the current install directory. Every other subdirectory is
        /// unregistered and then deleted recursively, even if unregistering failed. An error on one
        /// entry is logged as a warning and the loop continues. For example, with install directory
        /// R\x and subdirectories x and y under R, only R\y is processed.
        /// </summary>
        public void Cleanup()
        {
            string tempDirectoryPath = null;
            try
            {
                tempDirectoryPath = Variables.Instance.DllRootDirectory;
                if (string.IsNullOrEmpty(tempDirectoryPath))
                {
                    logger.Error("FAILED to cleanup AirMount DLL due to app root directory is null");
                    return;
                }
                string fullItemPath = null;

                var dirInfo = new DirectoryInfo(tempDirectoryPath);
                foreach (var item in dirInfo.GetFileSystemInfos())
                {
                    try
                    {
                        if (item is System.IO.FileInfo)
                        {
                            continue;
                        }
                        fullItemPath = Path.Combine(tempDirectoryPath, item.Name);

                        // The case-insensitive match follows how Windows compares paths.
                        if (fullItemPath.Equals(Variables.Instance.DllInstallDirectory, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (!UnregisterAirMountNamespaceDLL(fullItemPath))
                        {
                            logger.Warn("FAILED to cleanup AirMount DLL at {0}", fullItemPath);
                        }

                        logger.Info("Will remove AirMount DLL directory at {0}", fullItemPath);
                        Directory.Delete(fullItemPath, true);
                        logger.Info("Did remove AirMount DLL directory at {0}", fullItemPath);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("FAILED to cleanup AirMount DLL at {0} due to {1}", fullItemPath, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("FAILED to cleanup AirMount DLL due to {0}", ex.Message);
            }            
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Runs RegAsm as /tlb /register "&lt;exe path&gt;". Any text on the tool's standard error,
        /// or an error from ExecuteProcess itself, counts as failure. Standard output and the exit
        /// code are not examined.
        /// </summary>
        bool RegisterAirMountEXE()
        {
            if (string.IsNullOrEmpty(AirMountExePath))
            {
                logger.Error("FAILED to register AirMount EXE due to path is null");
                return false;
            }

            string args = string.Format("{0} \"{1}\"", "/tlb /register", AirMountExePath);
            string error = string.Empty;
            ExecuteProcess(RegAsmToolPath, args, out error);

            if (!string.IsNullOrEmpty(error))
            {
                logger.Error("FAILED to register AirMount EXE at {0} due to error ({1})", AirMountExePath, error);
                return false;
            }

            logger.Info("Successfully registered AirMount EXE at {0}", AirMountExePath);
            return true;
        }

        /// <summary>
        /// This mirrors RegisterAirMountEXE with /unregister, and the same standard-error rule
        /// decides the result.
        /// </summary>
        bool UnregisterAirMountEXE()
        {
            if (string.IsNullOrEmpty(AirMountExePath))
            {
                logger.Error("FAILED to unregister AirMount EXE due to path is null");
                return false;
            }

            string args = string.Format("{0} \"{1}\"", "/tlb /unregister", AirMountExePath);
            string error = string.Empty;
            ExecuteProcess(RegAsmToolPath, args, out error);

            if (!string.IsNullOrEmpty(error))
            {
                logger.Error("FAILED to unregister AirMount EXE at {0} due to error ({1})", AirMountExePath, error);
                return false;
            }

            logger.Info("Successfully unregistered AirMount EXE at {0}", AirMountExePath);
            return true;
        }

        /// <summary>
        /// Copies each file from the sources directory into the install directory, skipping
        /// subdirectories and any file already present, so existing copies are never overwritten. A
        /// failed copy only produces a warning. Both AirMount.dll and the EZ namespace DLL must
        /// then be in the install directory. The result is true only if every tool run succeeds;
        /// for example, on 64-bit with the x86 run succeeding and the x64 run failing, it returns
        /// false.
        /// </summary>
        bool RegisterAirMountNamespaceDLL()
        {
            string airmountDLLPath = null;
            try
            {
                string dllInstallDirectory = Variables.Instance.DllInstallDirectory;
                if (string.IsNullOrEmpty(dllInstallDirectory))
                {
                    logger.Error("Problem getting DLL install directory. Will not register DLL");
                    return false;
                }

                string dllSourcesDirectory = Variables.Instance.DllSourcesDirectory;
                if (string.IsNullOrEmpty(dllSourcesDirectory))
                {
                    logger.Error("Problem getting DLL sources directory. Will not register DLL");
                    return false;
                }


                string targetPath = null;
                var dirInfo = new DirectoryInfo(dllSourcesDirectory);
                foreach (var item in dirInfo.GetFileSystemInfos())
                {
                    try
                    {
                        // targetPath is set before the directory check so that the warning in the
                        // catch names the intended destination.
                        targetPath = Path.Combine(dllInstallDirectory, item.Name);

                        if (item is System.IO.DirectoryInfo)
                        {
                            continue;
                        }

                        if (File.Exists(targetPath))
                        {
                            continue;
                        }
                        File.Copy(item.FullName, targetPath);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Problem copying DLL {0} to {1} due to {2}", item.FullName, targetPath, ex.Message);
                    }
                }
                // check AM NS DLL
                airmountDLLPath = Path.Combine(dllInstallDirectory, AIRMOUNT_NS_DLL);

                if (!File.Exists(airmountDLLPath))
                {
                    logger.Error("Missing DLL {0} in {1}. Will not register DLL", AIRMOUNT_NS_DLL, dllInstallDirectory);
                    return false;
                }

                // check EZ NS DLL
                string ezDLLPath = Path.Combine(dllInstallDirectory, EZ_NS_DLL);

                if (!File.Exists(ezDLLPath))
                {
                    logger.Error("Missing EZNamespace DLL {0} in {1}. Will not register DLL", EZ_NS_DLL, dllInstallDirectory);
                    return false;
                }

                string ezRegisterUtilityPath = Path.Combine(dllInstallDirectory, EZ_NS_REGISTER_TOOL_X86);
                // The x64 run is attempted even when the x86 run failed, and the two results are
                // combined only at the end.
                bool success = RegisterAirMountDLL(ezRegisterUtilityPath, ezDLLPath, airmountDLLPath);

                bool success2 = true;
                if (Environment.Is64BitOperatingSystem)
                {
                    ezRegisterUtilityPath = Path.Combine(dllInstallDirectory, EZ_NS_REGISTER_TOOL_X64);
                    success2 = RegisterAirMountDLL(ezRegisterUtilityPath, ezDLLPath, airmountDLLPath);
                }

                return  (success && success2);
                
            }
            catch (Exception ex)
            {
                logger.Error("FAILED to register AirMount Namespace DLL at {0} due to error ({1})", airmountDLLPath, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the tool as -i "&lt;ez dll&gt;" "&lt;airmount dll&gt;". The run counts as success
        /// only when standard output contains the exact phrase "Assembly registered for COM
        /// Interop", and standard error is ignored. A null output, from a start failure or the 30 s
        /// timeout, counts as failure.
        /// </summary>
        bool RegisterAirMountDLL(string utilityPath, string ezDLLPath, string airmountDLLPath)
        {
            if (!File.Exists(utilityPath))
            {
                logger.Error("Missing DLL utility {0} in {1}. Will not register DLL", utilityPath, Path.GetDirectoryName(utilityPath));
                return false;
            }

            string args = string.Format("-i \"{0}\" \"{1}\"", ezDLLPath, airmountDLLPath);
            string error = string.Empty;
            string output = ExecuteProcess(utilityPath, args, out error);

            if (output != null && output.Contains("Assembly registered for COM Interop"))
            {
                logger.Info("Successfully registered AirMount Namespace DLL at {0}, Output ({1})", airmountDLLPath, output);
                return true;
            }

            logger.Error("FAILED to register AirMount Namespace DLL at {0} due to error ({1})", airmountDLLPath, output);
            return false;
        }

        /// <summary>
        /// The directory is a parameter so that Cleanup can unregister old copies as well as the
        /// current install directory. Nothing is copied here: both DLLs and the x86 and x64 tools
        /// are looked up in that same directory.
        /// </summary>
        bool UnregisterAirMountNamespaceDLL(string dllInstallDirectory)
        {
            string airmountDLLPath = null;
            try
            {
                if (string.IsNullOrEmpty(dllInstallDirectory))
                {
                    logger.Error("Problem getting DLL install directory. Will not unregister DLL");
                    return false;
                }

                // check AM NS DLL
                airmountDLLPath = Path.Combine(dllInstallDirectory, AIRMOUNT_NS_DLL);

                if (!File.Exists(airmountDLLPath))
                {
                    logger.Error("Missing DLL {0} in {1}. Will not unregister DLL", AIRMOUNT_NS_DLL, dllInstallDirectory);
                    return false;
                }

                // check EZ NS DLL
                string ezDLLPath = Path.Combine(dllInstallDirectory, EZ_NS_DLL);

                if (!File.Exists(ezDLLPath))
                {
                    logger.Error("Missing EZNamespace DLL {0} in {1}. Will not unregister DLL", EZ_NS_DLL, dllInstallDirectory);
                    return false;
                }
                

                string ezRegisterUtilityPath = Path.Combine(dllInstallDirectory, EZ_NS_REGISTER_TOOL_X86);
                bool success = UnregisterAirMountDLL(ezRegisterUtilityPath, ezDLLPath, airmountDLLPath);

                bool success2 = true;
                if (Environment.Is64BitOperatingSystem)
                {
                    ezRegisterUtilityPath = Path.Combine(dllInstallDirectory, EZ_NS_REGISTER_TOOL_X64);
                    success2 = UnregisterAirMountDLL(ezRegisterUtilityPath, ezDLLPath, airmountDLLPath);
                }

                return  (success && success2);
                
            }
            catch (Exception ex)
            {
                logger.Error("FAILED to unregister AirMount Namespace DLL at {0} due to error ({1})", airmountDLLPath, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Passes the paths as -u "&lt;airmount dll&gt;" "&lt;ez dll&gt;", the reverse of the
        /// install call's order. Success requires the phrase "Assembly unregistered from COM
        /// Interop" in standard output.
        /// </summary>
        bool UnregisterAirMountDLL(string utilityPath, string ezDLLPath, string airmountDLLPath)
        {
            if (!File.Exists(utilityPath))
            {
                logger.Error("Missing DLL utility {0} in {1}. Will not register DLL", utilityPath, Path.GetDirectoryName(utilityPath));
                return false;
            }

            string args = string.Format("-u \"{0}\" \"{1}\"", airmountDLLPath, ezDLLPath);
            string error = string.Empty;
            string output = ExecuteProcess(utilityPath, args, out error);

            if (output != null && output.Contains("Assembly unregistered from COM Interop"))
            {
                logger.Info("Successfully unregistered AirMount Namespace DLL at {0}, Output ({1})", airmountDLLPath, output);
                return true;
            }

            logger.Error("FAILED to unregister AirMount Namespace DLL at {0} due to error ({1})", airmountDLLPath, output);
            return false;
        }

        

        /// <summary>
        /// Starts the tool without a shell and with both output streams redirected. It returns the
        /// full standard output and puts the standard-error text in error. It returns null with a
        /// message in error for an empty name or arguments, a null process, an exception such as a
        /// missing executable, or a wait longer than 30 s. The exit code is never read, so callers
        /// decide success from the text alone.
        /// </summary>
        string ExecuteProcess(string processName, string args, out string error)
        {
            if (string.IsNullOrEmpty(processName) || string.IsNullOrEmpty(args))
            {
                error = "Invalid paramater";
                return null;
            }

            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = processName;
            processInfo.Arguments = args;
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;

            Process process = null;
            string output = string.Empty;
            error = string.Empty;
            try
            {
                process = Process.Start(processInfo);
                if (process == null)
                {
                    error = string.Format("FAILED to start process ({0}) with args ({1}) due to process null after start", processName, args);
                    return null;
                }
                // Standard error is read in the background while standard output is read to the
                // end, so a child that fills the error pipe cannot block. The 30 s timeout below
                // is reached only after both streams close.
                var errorTask = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                error = errorTask.Result;
                logger.Info("Will wait for process {0} with args {1} to exit", processName, args);
                if (!process.WaitForExit(30000))    //wait upto 30sec
                {
                    error = string.Format("FAILED to finish process ({0}) with args ({1}) due to wait(30s) timed out", processName, args);
                    return null;
                }
            }
            catch (Exception ex)
            {
                error = string.Format("FAILED to execute process ({0}) withs args ({1}) due to {2}", processName, args, ex.Message);
                return null;
            }
            finally
            {
                // Dispose releases the process handle; it does not end a child that is still
                // running after the timeout.
                process?.Dispose();
            }
            logger.Info("Did execute process {0} with args {1} to exit", processName, args);
            return output;
        }

        
        #endregion
    }
}
