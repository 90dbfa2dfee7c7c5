/*
 * Runs an external command-line compiler for a drive program and reports each stage through the
 * caller's callback. Build runs Check and CheckSettings, then Compile, which takes a _use mark
 * file in the compiler folder, writes the bundled compiler files and optional definition headers,
 * makes an ASCII copy of the program and starts DamaCompiler.exe. Build returns as soon as the
 * process starts. A BackgroundWorker then polls for exit, and compileProc_Exited parses
 * CompileStat.txt, copies the image, writes a .pdb table, deletes temporary files and releases the
 * mark. Instance fields carry the settings, process, image path and saved working directory
 * between these steps, and once the process has started the last callback is Finish.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using DraleLix.Drive.EASComponents.Properties;
using DraleLix.Drive.EASComponents.Utils;

namespace DraleLix.Drive.EASComponents.DriveCompiler
{
    /// <summary>
    /// Each instance serves one build. Because the constructor is private, instances come only from
    /// Build, and the fields below are filled in order as that build proceeds.
    /// </summary>
    public class DriveCompiler
    {
        #region Data Members
        /// <summary>
        /// Created in Run, then polled and disposed by bw_DoWork on the worker thread.
        /// </summary>
        Process _compileProc = null;
        CompileResponseCallback _callback;
        CompileSettings _settings;
        /// <summary>
        /// Set by GenerateCommandLine and read after the process exits by MoveImage and
        /// StoreDebugInformation, so the command line must be generated before those run.
        /// </summary>
        string _imagePath;
        /// <summary>
        /// Holds the process-wide current directory from before Run changed it. The finally blocks
        /// in both Run and compileProc_Exited restore it.
        /// </summary>
        string _savedWorkingDirectory;

        #region Personality Tem
        /// <summary>
        /// These definition texts are kept per thread, so builds running at the same time on other
        /// threads do not overwrite them. CheckSettings fills them from the definitions file, and
        /// CreateCompilerFolder, on the same thread within Build, writes them into the compiler
        /// folder. A call without a definitions path leaves the values from the earlier call on
        /// that thread in place.
        /// </summary>
        [ThreadStatic] private static string _Flags;
        [ThreadStatic] private static string _MenemTab;
        [ThreadStatic] private static string _OpCode;
        [ThreadStatic] private static string _Sys_Funcs;
        [ThreadStatic] private static string _CompilerSetup;
        #endregion Personality Tem

        #endregion

        #region Ctors'


        #endregion

        #region public methods
        /// <summary>
        /// Stores only the callback. _settings is assigned later in Compile, so no NotifyCallback
        /// overload may run before that.
        /// </summary>
        private DriveCompiler(CompileResponseCallback callback)
        {
            _callback = callback;
        }

        /// <summary>
        /// Validates with Check, which also loads the definition texts into this thread's fields,
        /// and only on Success creates a compiler and runs Compile on the same thread. The returned
        /// response is a validation error, an early error from Compile, or InProcess once the
        /// compiler process has started. The outcome of the compilation itself arrives later
        /// through the callback, ending with Finish.
        /// </summary>
        public static CompileResponse Build(CompileSettings settings, CompileResponseCallback callback)
        {
            CompileResponse ret = Check(settings);
            if (ret.Response == ResponseType.Success)
            {
                DriveCompiler aDriveCompiler = new DriveCompiler(callback);
                ret = aDriveCompiler.Compile(settings);
            }
            return ret;
        }

        /// <summary>
        /// Check if settings are valid
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static CompileResponse Check(CompileSettings settings)
        {
            // An empty CompilerFolder is rejected before CheckSettings runs, because Compile
            // derives both the _use mark path and the working folder from it. Error responses
            // built here carry number -1 rather than settings.Num.
            if (string.IsNullOrEmpty(settings.CompilerFolder))
            {
                return new CompileResponse(-1) { Response = ResponseType.Error, ErrorCode = (int)LibraryErrorCodes.CompilerFolderNotValid, Message = LibraryErrorDescriptions.LibraryErrorCodes_CompilerFolderNotValid };
            }

            // CheckSettings returns null when all checks pass, so null is turned into an explicit
            // Success below.
            CompileResponse ret = CheckSettings(settings);

            if (ret != null)
            {
                //notify callback error and stop; 
                return ret;
            }
            return new CompileResponse(-1) { Response = ResponseType.Success };
        }

        #endregion

        #region Graphic House Keeping

        /// <summary>
        /// The order is fixed: lock, checks, folder and files, then launch. _settings must be
        /// assigned before IsCompilerInUse, because ReleaseInUse and NotifyCallback read _settings
        /// instead of the argument.
        /// </summary>
        private CompileResponse Compile(CompileSettings settings)
        {
            _settings = settings;
            NotifyCallback(ResponseType.Info, settings.ToString());

            CompileResponse ret = new CompileResponse(settings.Num) { Response = ResponseType.Info };
            // IsCompilerInUse both tests the mark and, when the folder is free, takes it. A false
            // result therefore means this build now owns the _use file.
            if (IsCompilerInUse(settings))
            {
                ret.Response = ResponseType.Error;
                ret.Message = "Compiler in Use";
                return ret;
            }
            //lock
            bool success = false;
            // Locking on the settings object serializes builds that share that object inside this
            // process. Builds in other processes are kept apart only by the _use file.
            lock (settings)
            {
                //1. check settings
                ret = CheckSettings(settings);
                // CheckSettings ran again just above, which also re-read the definitions file into
                // this thread's fields; a non-null result is an error.
                if (ret != null)
                {
                    //notify callback error and stop; 
                    return ret;
                }

                // Start is sent only after the checks pass, so a Start callback means folder
                // preparation and launch come next.
                NotifyCallback(new CompileResponse(settings.Num) { Response = ResponseType.Start, Path = settings.ProgramPath, Message = "Compilation Started", Line = -1 });

                //2. Create Compiler folder 
                ret = CreateCompilerFolder();
                // On a folder or file-writing error the mark is released here, because no process
                // will run to release it later.
                if (ret != null)
                {
                    ReleaseInUse();
                    return ret;
                }
                //3. RUN Dama
                ret = Run();
                // Run returns null only when no command line could be produced. Otherwise it
                // returns InProcess or an error, and that goes straight back to Build while the
                // compiler keeps running in the background.
                if (ret != null)
                {
                    return ret;
                }

                //4. check the answer from the compilation
                if (success)
                {
                    ret.Response = ResponseType.Success;
                    ret.Message = string.Format(" Success ..");
                }
                else
                {
                    // Reached with a null ret from Run, so a fresh response is created to carry
                    // the failure.
                    if (ret == null)
                    {
                        ret = new CompileResponse(settings.Num);
                    }

                    ret.Response = ResponseType.Error;
                    ret.Message = string.Format(" Fail  ...");
                }
            }

            return ret;
        }

        #region InUse Locks
        /// <summary>
        /// Treats the _use file as a one-minute lease, judged by its last write time. Example: a
        /// mark written 30 seconds ago means in use, and the method returns true. A mark written 5
        /// minutes ago is stale: it is deleted, the code waits up to 100 polls of 100 ms (10 s) for
        /// it to disappear, writes a new mark and returns false.
        /// </summary>
        private bool IsCompilerInUse(CompileSettings settings)
        {
            string file = InUseMarkPath(settings);
            // A missing folder cannot hold a mark, so MarkInUse creates the folder and the mark
            // together.
            if (!Directory.Exists(settings.CompilerFolder))
            {
                MarkInUse(settings);
                return false;
            }

            if (File.Exists(file))
            {
                //last time use 
                DateTime lastTime = File.GetLastWriteTime(file);
                TimeSpan delta = DateTime.Now - lastTime;
                // TotalMinutes below 1.0 means the mark was written within the last 60 seconds.
                if (delta.TotalMinutes < 1.0)
                {
                    return true;
                }

                NotifyCallback(new CompileResponse(settings.Num)
                {
                    Response = ResponseType.Info,
                    Message = string.Format("Delta passed - {0} - {1}", lastTime.ToString("hh:mm:ss.FFF"), delta.TotalSeconds)
                });
                // mark in use
                int retry = 100;
                // ReleaseInUse deletes the mark through _settings, which Compile assigned before
                // this call.
                ReleaseInUse();
                while (File.Exists(file))
                {
                    Thread.Sleep(100);
                    retry--;

                    if (retry <= 0)
                        break;
                }

                // The mark is rewritten whether or not the wait loop saw the file vanish, which
                // gives it a fresh write time for the next check.
                MarkInUse(settings);
                Thread.Sleep(100);
                return false;
            }
            else
            {
                // mark in use 
                MarkInUse(settings);
                return false;
            }
        }

        /// <summary>
        /// Creates or truncates the empty _use file, which refreshes its write time. It also sets
        /// CreatedUseLock so that compileProc_Exited knows this run must release the mark.
        /// </summary>
        private void MarkInUse(CompileSettings settings)
        {
            if (!Directory.Exists(settings.CompilerFolder))
            {
                Directory.CreateDirectory(settings.CompilerFolder);
            }
            // File.CreateText overwrites an existing mark. Only the file's presence and time
            // matter, so it is closed empty.
            StreamWriter sw = File.CreateText(InUseMarkPath(settings));
            sw.Close();

            settings.CreatedUseLock = true;
            NotifyCallback(ResponseType.Info, string.Format("locking: {0}", settings.CompilerFolder));
        }

        /// <summary>
        /// Any delete failure is reported as Info and swallowed, so releasing never throws to its
        /// callers, including the finally block in compileProc_Exited. File.Delete does not throw
        /// for a mark that is already gone.
        /// </summary>
        private void ReleaseInUse()
        {
            try
            {
                File.Delete(InUseMarkPath(_settings));
                NotifyCallback(ResponseType.Info, "ReleaseLock");
            }
            catch (Exception)
            {
                NotifyCallback(ResponseType.Info, "Can not ReleaseLock!!");
            }
        }

        /// <summary>
        /// Returns an empty string when no folder is set; on the Build path Check has already
        /// rejected that case.
        /// </summary>
        private string InUseMarkPath(CompileSettings settings)
        {
            if (!string.IsNullOrEmpty(settings.CompilerFolder))
                return Path.Combine(settings.CompilerFolder, "_use");
            else return string.Empty;
        }
        #endregion InUse locks

        #region Pre Process

        /// <summary>
        /// Runs the checks in order and stops at the first failure: program path given, program
        /// file present, image path given with a folder that can be created, then the optional
        /// definitions file. Later checks are guarded by ret == null, while image-path failures
        /// return at once. A null result means every check passed. As side effects, the image
        /// folder may have been created and this thread's definition fields reloaded.
        /// </summary>
        private static CompileResponse CheckSettings(CompileSettings settings)
        {
            CompileResponse ret = null;
            if (settings != null)
            {
                // 1. Check Program Path
                if (ret == null && string.IsNullOrEmpty(settings.ProgramPath))
                {
                    ret = new CompileResponse(settings.Num) { Response = ResponseType.Error, ErrorCode = (int)LibraryErrorCodes.CompileProgramNotValid, Message = LibraryErrorDescriptions.LibraryErrorCodes_CompileProgramNotValid };
                }

                // File.Exists also returns false when the path names a folder, so that case fails
                // here too.
                if (ret == null && !File.Exists(settings.ProgramPath))
                {
                    ret = new CompileResponse(settings.Num) { Response = ResponseType.Error, Message = string.Format("Program File not found: [{0}]", settings.ProgramPath) };
                }

                // 2. Check Program Image Path
                if (ret == null)
                {
                    if (string.IsNullOrEmpty(settings.ProgramImagePath))
                    {
                        return new CompileResponse(-1) { Response = ResponseType.Error, ErrorCode = (int)LibraryErrorCodes.CompileImagePathNotValid, Message = LibraryErrorDescriptions.LibraryErrorCodes_CompileImagePathNotValid };
                    }

                    try
                    {
                        // GetDirectoryName can throw on a malformed path, and CreateDirectory on
                        // an invalid one; both become the same image-path error. An image path
                        // with no folder part, such as prog.img, gives an empty folder name, which
                        // CreateDirectory rejects, so that case also ends in the catch.
                        string folder = Path.GetDirectoryName(settings.ProgramImagePath);

                        // 2.1 Check Program Image Folder
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                    }
                    catch (Exception)
                    {
                        return new CompileResponse(-1) { Response = ResponseType.Error, ErrorCode = (int)LibraryErrorCodes.CompileImagePathNotValid, Message = LibraryErrorDescriptions.LibraryErrorCodes_CompileImagePathNotValid };
                    }
                }

                // 3. Read the tems in files from the Personality file directly routine
                if (ret == null && !string.IsNullOrEmpty(settings.PersonalityPath))
                {
                    // A definitions path that is named but missing is an error, not a skip.
                    if (ret == null && !File.Exists(settings.PersonalityPath))
                    {
                        ret = new CompileResponse(settings.Num) { Response = ResponseType.Error, ErrorCode = (int)LibraryErrorCodes.CompilePersonalityFileNotFound, Message = string.Format(LibraryErrorDescriptions.LibraryErrorCodes_CompilePersonalityFileNotFound, settings.PersonalityPath) };
                    }

                    if (ret == null)
                    {
                        XmlDocument xmlDoc = new XmlDocument();

                        // With XmlResolver null, external references in the definitions file are
                        // not fetched while loading.
                        XmlTextReader xmlFile = new XmlTextReader(settings.PersonalityPath);
                        xmlFile.XmlResolver = null;
				        try
				        {
					        // Each expected element sits directly under ROOT, for example
					        // ROOT/Flags.h. A missing element makes SelectSingleNode return null
					        // and InnerText throw, which the catch turns into an Error response.
					        // Fields assigned before the missing element keep their new values.
					        xmlDoc.Load(xmlFile);
					        xmlFile.Close();

					        //for new definitions - new compiler standard
					        _Flags = xmlDoc.SelectSingleNode("ROOT/Flags.h").InnerText;
					        _MenemTab = xmlDoc.SelectSingleNode("ROOT/MenemTab.h").InnerText;
					        _OpCode = xmlDoc.SelectSingleNode("ROOT/OpCod.h").InnerText;
					        _Sys_Funcs = xmlDoc.SelectSingleNode("ROOT/Sys_Funcs.h").InnerText;
					        _CompilerSetup = xmlDoc.SelectSingleNode("ROOT/CompilerSetup.ini").InnerText;
				        }
				        catch (Exception ex)
				        {

					        // ex.ToString() puts the exception type, message and stack trace into
					        // the reported text.
					        ret = new CompileResponse(settings.Num) { Response = ResponseType.Error, Message = string.Format("Error reading Personality File : [{0}]\n{1}"
						       , settings.PersonalityPath
						       , ex.ToString()
						       )};
				        }
				        finally
				        {
					        // The reader is closed again here so it is released even when Load
					        // throws; closing an already closed reader has no effect.
					        xmlFile.Close();
				        }
                    }
                }
            }
            else
            {
                // A null settings object gets number -1, since there is no Num to read.
                ret = new CompileResponse(-1) { Response = ResponseType.Error, Message = string.Format("Invalid Settings") };
            }
            return ret;
        }

        /// <summary>
        /// Prepares the folder the compiler runs in. It rewrites the bundled files only when the
        /// executable is missing or recreation is forced, then overlays the definition headers and
        /// setup file when that is requested.
        /// </summary>
        private CompileResponse CreateCompilerFolder()
        {
            CompileResponse ret = null;

            #region compiler folder
            // When no folder is set, a fixed subfolder under the user's local application data is
            // used and written back into the settings.
            if (string.IsNullOrEmpty(_settings.CompilerFolder))
            {
                string _appPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dirname = "MyTest_dspcompiler";

                _settings.CompilerFolder = Path.Combine(_appPath, @"Gallerex Motion Control\Application Studio", dirname);
            }

            // 1. Create CompilerFolder Folder
            if (_settings.ForceRecreationOfCompilerFiles && Directory.Exists(_settings.CompilerFolder))
            {
                NotifyCallback(ResponseType.Info, string.Format("Deleting folder '{0}' ", _settings.CompilerFolder));
                // The folder is reported as deleted only when CleanFolder returns true and the
                // directory is really gone. A false result is reported but does not stop the
                // build.
                if (Utils.CleanFolder(_settings.CompilerFolder))
                {
                    if (!Directory.Exists(_settings.CompilerFolder))
                    {
                        NotifyCallback(ResponseType.Info, string.Format("folder '{0}' was deleted: ", _settings.CompilerFolder));
                    }
                }
                else
                {
                    NotifyCallback(ResponseType.Info, string.Format("fail to delete folder '{0}'  ", _settings.CompilerFolder));
                }
            }
            // Whether or not it was just cleaned, the folder must exist before any file is written
            // into it.
            if (!Directory.Exists(_settings.CompilerFolder))
            {
                NotifyCallback(ResponseType.Info, string.Format("creating folder '{0}' ", _settings.CompilerFolder));
                Directory.CreateDirectory(_settings.CompilerFolder);
            }
            else
            {
                NotifyCallback(ResponseType.Info, string.Format("folder '{0}' Exists: ", _settings.CompilerFolder));
            }
            // 2. Create Compiler Common files
            DirectoryInfo di = new DirectoryInfo(_settings.CompilerFolder);
            FileInfo[] rgFiles = di.GetFiles();
            string checkPath = Path.Combine(_settings.CompilerFolder, "DamaCompiler.exe");

            // Only DamaCompiler.exe is checked. If it exists and recreation is not forced, all
            // existing files in the folder are reused as they are, including headers overlaid by
            // earlier builds.
            if (!File.Exists(checkPath) || _settings.ForceRecreationOfCompilerFiles)
            {
                NotifyCallback(ResponseType.Info, string.Format("writing  common compiler files ... ", _settings.CompilerFolder));

                ret = CreateCommonFiles();
                // The mark is written again after the bundle so that it exists even if step 1
                // emptied the folder.
                MarkInUse(_settings);
            }
            #endregion

            // 3. Apply Personality 
            if (ret == null)
            {
                // The headers and setup file are overlaid only when the definitions file supplied
                // a non-empty Flags text. These writes replace the bundled files until the next
                // forced recreation.
                if (_settings.ApplyPersonalityInfo && !string.IsNullOrEmpty(_Flags))
                {
                    NotifyCallback(ResponseType.Info, string.Format("Apply Personality on compiler files ... ", _settings.CompilerFolder));

                    // These names match files written by CreateCommonFiles, so the texts replace
                    // Flags.h, MenemTab.h, OpCod.h, Sys_Funcs.h and CompilerSetup.ini.
                    // LastUpdate.ini and the two executables are not touched.
                    string file = Path.Combine(_settings.CompilerFolder, "Flags.h");
                    File.WriteAllText(file, _Flags);

                    file = Path.Combine(_settings.CompilerFolder, "MenemTab.h");
                    File.WriteAllText(file, _MenemTab);

                    file = Path.Combine(_settings.CompilerFolder, "OpCod.h");
                    File.WriteAllText(file, _OpCode);

                    file = Path.Combine(_settings.CompilerFolder, "Sys_Funcs.h");
                    File.WriteAllText(file, _Sys_Funcs);

                    file = Path.Combine(_settings.CompilerFolder, "CompilerSetup.ini");
                    File.WriteAllText(file, _CompilerSetup);
                }
            }

            return ret;
        }

        /// <summary>
        /// Writes eight bundled resources from DriveCompilerFiles into the folder, two as bytes and
        /// six as text. The first failure stops the sequence and returns an Error, leaving already
        /// written files in place. A null result means all eight were written.
        /// </summary>
        private CompileResponse CreateCommonFiles()
        {
            try
            {
                string file = Path.Combine(_settings.CompilerFolder, "DamaCompiler.exe");
                File.WriteAllBytes(file, DriveCompilerFiles.DamaCompiler);
                // Outside Windows, the user-execute bit is added so Process.Start can launch the
                // written DamaCompiler.exe directly. ConvSyn.exe gets no such bit.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);

                file = Path.Combine(_settings.CompilerFolder, "ConvSyn.exe");
                File.WriteAllBytes(file, DriveCompilerFiles.ConvSyn);

                file = Path.Combine(_settings.CompilerFolder, "CompilerSetup.ini");
                File.WriteAllText(file, DriveCompilerFiles.CompilerSetup);

                file = Path.Combine(_settings.CompilerFolder, "LastUpdate.ini");
                File.WriteAllText(file, DriveCompilerFiles.LastUpdate);

                file = Path.Combine(_settings.CompilerFolder, "Flags.h");
                File.WriteAllText(file, DriveCompilerFiles.Flags);

                file = Path.Combine(_settings.CompilerFolder, "MenemTab.h");
                File.WriteAllText(file, DriveCompilerFiles.MenemTab);

                file = Path.Combine(_settings.CompilerFolder, "OpCod.h");
                File.WriteAllText(file, DriveCompilerFiles.OpCod);

                file = Path.Combine(_settings.CompilerFolder, "Sys_Funcs.h");
                File.WriteAllText(file, DriveCompilerFiles.Sys_Funcs);
            }
            catch (Exception ex)
            {
                return new CompileResponse(_settings.Num) { Response = ResponseType.Error, Message = string.Format("Error Creating Compiler Common files\n{0}", ex.ToString()) };
            }

            return null;
        }

        #endregion

        #region Run

        /// <summary>
        /// Starts the compiler without waiting for it. It returns InProcess once the process has
        /// started, an error response when the launch failed, or null when no command line could be
        /// built. Exit handling happens later on a BackgroundWorker thread, which owns the process
        /// from then on.
        /// </summary>
        private CompileResponse Run()
        {
            CompileResponse ret = null;

            // The current directory is process-wide, so it is saved here. The finally block
            // restores it right after the launch, not after the compiler exits.
            _savedWorkingDirectory = Directory.GetCurrentDirectory();

            try
            {
                string exeFile = Path.Combine(_settings.CompilerFolder, "DamaCompiler.exe");

                NotifyCallback(ResponseType.Info, string.Format("Compiler path: {0}", exeFile));

                _compileProc = new Process();

                // GenerateCommandLine also writes the ASCII copy of the program and sets
                // _imagePath, so it must run before the process starts.
                string cmd = GenerateCommandLine();

                if (!string.IsNullOrEmpty(cmd))
                {
                    NotifyCallback(ResponseType.Info, string.Format("Damma Compliler Commandline: {0}", cmd));
                    _compileProc.StartInfo = new ProcessStartInfo(exeFile, cmd);
                    // With UseShellExecute off, the executable is started directly and
                    // CreateNoWindow takes effect; WorkingDirectory makes the compiler run inside
                    // its own folder.
                    _compileProc.StartInfo.UseShellExecute = false;
                    _compileProc.StartInfo.WorkingDirectory = _settings.CompilerFolder;
                    _compileProc.StartInfo.CreateNoWindow = true;

                    BackgroundWorker bw = new BackgroundWorker();
                    // bw_DoWork runs on a thread-pool thread, so every later callback, including
                    // Finish, arrives off the caller's thread.
                    bw.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_DoWork);
                    bool processstarted = false;

                    try
                    {
                        // If the folder vanished after preparation, the run ends with this error;
                        // the finally block still restores the directory.
                        if (!Directory.Exists(_settings.CompilerFolder))
                        {
                            ret = new CompileResponse(_settings.Num) { Response = ResponseType.Error, Path = _settings.ProgramPath, Line = -1, Message = "Compiler folder not found !" };
                            _callback(ret);
                            return ret;
                        }
                        Directory.SetCurrentDirectory(_settings.CompilerFolder);
                        // start compiling ...
                        NotifyCallback(ResponseType.Info, "Start compiling ...");
                        {
                            processstarted = _compileProc.Start();

                            // wait for the process on the background 
                            if (processstarted)
                            {
                                bw.RunWorkerAsync(_compileProc);
                            }
                            else
                                NotifyCallback(ResponseType.Error, "Fail to start compiler");
                        }
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        // The first three exception types are all reported as File Not Found, and
                        // any other exception reports its full text. processstarted stays false in
                        // every catch, so the block below runs next.
                        ret = new CompileResponse(_settings.Num) { Response = ResponseType.Error, Path = _settings.ProgramPath, Line = -1, Message = "File Not Found" };
                        _callback(ret);
                    }
                    catch (ObjectDisposedException)
                    {
                        ret = new CompileResponse(_settings.Num) { Response = ResponseType.Error, Path = _settings.ProgramPath, Line = -1, Message = "File Not Found" };
                        _callback(ret);
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        ret = new CompileResponse(_settings.Num) { Response = ResponseType.Error, Path = _settings.ProgramPath, Line = -1, Message = "File Not Found" };
                        _callback(ret);
                    }
                    catch (Exception ex)
                    {
                        ret = new CompileResponse(_settings.Num) { Response = ResponseType.Error, Path = _settings.ProgramPath, Line = -1, Message = ex.ToString() };
                        _callback(ret);
                    }

                    // After a failed start or a caught exception nothing runs, so no completion
                    // handler will release the lock.
                    if (!processstarted)
                    {
                        // After an exception the caller therefore gets two Error callbacks: the
                        // specific one from the catch, then this one.
                        ret = new CompileResponse(_settings.Num) { Response = ResponseType.Error, Path = _settings.ProgramPath, Line = -1, Message = "Unable to start Compilation Process" };
                        _callback(ret);
                        ReleaseInUse();
                    }
                    else
                    {
                        // InProcess is both sent to the callback and returned, and Compile passes
                        // it straight back to Build.
                        ret = new CompileResponse(_settings.Num) { Response = ResponseType.InProcess, Path = _settings.ProgramPath, Line = -1, Message = "Compilation..." };
                        _callback(ret);
                    }
                }
                else
                {
                    // A null command line means the path handling or the ASCII copy failed;
                    // GenerateAsciiFile fails without a message. In this case Run returns null.
                    NotifyCallback(ResponseType.Error, string.Format("Fail to generate compiler command line "));
                    ReleaseInUse();
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(_savedWorkingDirectory);
            }

            return ret;
        }

        #region Command line

        /// <summary>
        /// Builds the arguments for DamaCompiler.exe: the quoted ASCII copy path, the quoted
        /// compiler folder, and Debug or Release. Example: with ProgramPath C:\proj\main.src,
        /// folder C:\cmp and release mode, the result is "C:\proj\main_ascii.src" "C:\cmp\\"
        /// Release. A backslash is appended to the folder, and the format adds another before the
        /// closing quote. Returns null if the copy fails or any step throws.
        /// </summary>
        private string GenerateCommandLine()
        {
            string ret = null;


            try
            {
                string cProgramPath = Path.GetFullPath(_settings.ProgramPath);
                string asciiProgramPath = BuildAsciiPath(cProgramPath);
                // The image path is captured here for use after the compiler exits.
                _imagePath = _settings.ProgramImagePath ;

                if (GenerateAsciiFile(cProgramPath, asciiProgramPath))
                {
                    // The separator is a hard-coded backslash, as in BuildAsciiPath.
                    string damacompilerfolder = Path.GetFullPath(_settings.CompilerFolder) + "\\";
                    string compileMode = _settings.DebugMode ? "Debug" : "Release";

                    ret = string.Format("\"{0}\" \"{1}\\\" {2}", asciiProgramPath, damacompilerfolder, compileMode);
                    return ret;
                }
            }
            catch (Exception ex)
            {
                NotifyCallback(ResponseType.Error, "Fail to create Compiler Command Line");
                NotifyCallback(ResponseType.Info, ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Inserts _ascii before the extension in the same folder, always joined with a backslash.
        /// For C:\proj\main.src it returns C:\proj\main_ascii.src. Cleanup relies on getting the
        /// same name from the same input.
        /// </summary>
        private string BuildAsciiPath(string path)
        {
            return Path.GetDirectoryName(path) + "\\" + Path.GetFileNameWithoutExtension(path) + "_ascii" + Path.GetExtension(path);
        }

        /// <summary>
        /// Re-encodes the program text as ASCII into target. File.ReadAllText detects the source
        /// encoding, and the ASCII encoder writes '?' for any character above 127, so an accented
        /// letter in a comment becomes '?'. File.Create overwrites an existing target. Any error,
        /// such as a missing source or a locked target, returns false without a message.
        /// </summary>
        private bool GenerateAsciiFile(string source, string target)
        {
            //open original file
            try
            {
                string txt = File.ReadAllText(source);

                //open destination file
                FileStream fsDest = File.Create(target);

                StreamWriter swriter = new StreamWriter(fsDest, System.Text.Encoding.ASCII);
                swriter.Write(txt);
                swriter.Flush();
                swriter.Close();

                fsDest.Close();
                return true;
            }
            catch
            {
                // Ignore all errors as this is the original file error
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Polls HasExited every 10 ms and sends a Progress callback each time, about 100 per
        /// second while the compiler runs; Verbose filters only Info, so it does not suppress
        /// these. After exit it disposes the process and runs the exit handling on this same worker
        /// thread.
        /// </summary>
        void bw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (!_compileProc.HasExited)
            {
                Thread.Sleep(10);
                // notify work in progress
                NotifyCallback(ResponseType.Progress, "working...");
            }
            _compileProc.Dispose();

            compileProc_Exited();
        }

        /// <summary>
        /// Reads CompileStat.txt line by line and reports each line it recognizes. A success line
        /// triggers the image copy and the debug table. The finally block always restores the
        /// directory, releases the lock this run created, and sends Finish last, so a caller may
        /// start the next build in the same folder as soon as Finish arrives.
        /// </summary>
        private void compileProc_Exited()
        {
            try
            {
                NotifyCallback(ResponseType.Info, "Finish compiling...");
                // parse output file
                string fileOutput = Path.Combine(_settings.CompilerFolder, "CompileStat.txt");

                // The compiler writes CompileStat.txt in its folder. Without that file no per-line
                // results are sent, only an error, and Finish still follows.
                if (File.Exists(fileOutput))
                {
                    using (StreamReader sreader = new StreamReader(fileOutput))
                    {
                        while (true)
                        {
                            String str;
                            str = sreader.ReadLine();
                            if (str == null) break;
                            CompileResponse response = ParseOutputLine(str);
                            // Lines that match no known pattern give null and are skipped.
                            if (response == null) continue;
                            // A success line copies the image first, and the .pdb is written only
                            // if that copy succeeded. The success response itself is sent after
                            // both steps.
                            if (response.Response == ResponseType.Success)
                            {
                                if (MoveImage())
                                {
                                    StoreDebugInformation();
                                }
                            }

                            NotifyCallback(response);

                        }
                    }
                }
                else
                {
                    NotifyCallback(ResponseType.Error, string.Format("Fail to get compilation status"));
                }
                // Cleanup runs only when reading finished without an exception; otherwise the
                // ASCII copy and the .pre file remain.
                Cleanup();
            }
            catch (Exception ex)
            {
                NotifyCallback(ResponseType.Error, ex.ToString());
            }
            finally
            {
                Directory.SetCurrentDirectory(_savedWorkingDirectory);

                try
                {
                    // Only a run whose settings record that a mark was created releases it. The
                    // empty catch keeps a release failure from blocking the Finish callback.
                    if (_settings.CreatedUseLock)
                    {
                        ReleaseInUse();
                    }
                }
                catch (Exception)
                {
                }
                NotifyCallback(ResponseType.Finish, "Finish ...");
            }
        }

        private CompileResponse ParseOutputLine(string str)
        {

            CompileResponse ret = new CompileResponse(_settings.Num);
            char space = ' ';
            int p1 = -1;
            int p2 = -1;
            //eror warning
            if (str.IndexOf("Error") == 0 || str.IndexOf("Warning") == 0 || str.IndexOf("Info") == 0)
            {
                // Parse
                //Warning 1 3 Field STATUS and STATUSW are in allocated mode
                p1 = str.IndexOf(space);
                // If a prefixed line has fewer than three spaces, IndexOf returns -1 and Substring
                // throws. That exception ends the reading loop in compileProc_Exited.
                string tp = str.Substring(0, p1); // get type
                p2 = p1 + 1;
                p1 = str.IndexOf(space, p2);
                int line = StringHelper.ParseInt32(str.Substring(p2, p1 - p2)); // get line
                p2 = p1 + 1;
                p1 = str.IndexOf(space, p2);
                int errorCode = StringHelper.ParseInt32(str.Substring(p2, p1 - p2)); // get error code
                p2 = p1 + 1;
                p1 = str.IndexOf(space, p2);
                string message = str.Substring(p2);// get message

                // The response starts as Message and is narrowed by the type word. One branch
                // always matches, because tp begins with the word that was tested.
                ret = new CompileResponse(_settings.Num) { Response = ResponseType.Message };
                if (tp.IndexOf("Error") != -1)
                {
                    ret.Response = ResponseType.Error;
                }
                else if (tp.IndexOf("Warning") != -1)
                {
                    ret.Response = ResponseType.Warning;
                }
                else if (tp.IndexOf("Info") != -1)
                {
                    ret.Response = ResponseType.Info;
                }
                ret.Message = message;
                ret.Path = _settings.ProgramPath;
                ret.Line = line;
                ret.ErrorCode = errorCode;

                return ret;
            }
            // pass 0x2041
            else if (str.IndexOf("Pass") != -1)
            {
                // The checksum is the text after the last 'x'; for Pass 0x2041 that is 2041. It is
                // parsed by StringHelper.ParseHexInt32 and stored in ExtraData.
                string checkSum = str.Substring(str.LastIndexOf('x') + 1);
                int check = StringHelper.ParseHexInt32(checkSum);
                ret.Response = ResponseType.Success;
                ret.Message = str;
                ret.Path = _settings.ProgramPath;
                ret.Line = -1;
                ret.ErrorCode = 0;
                ret.ExtraData = check;

                return ret;
            }
            // fail 
            else if (str.IndexOf("Fail") != -1)
            {
                // A Fail line carries no line number or code, so Line is -1, ErrorCode is 0 and
                // the whole line becomes the message.
                ret.Response = ResponseType.Error;
                ret.Message = str;
                ret.Path = _settings.ProgramPath;
                ret.Line = -1;
                ret.ErrorCode = 0;

                return ret;
            }
            return null;
        }

        /// <summary>
        /// Reads the first 48 bytes of the copied image as twelve 32-bit words into a TOC and
        /// writes them to a .pdb beside the image, so C:\out\prog.img gives C:\out\prog.pdb. Values
        /// go in through the intelDSP_ setters, which swap bytes within each 16-bit half, and come
        /// out through the getters unchanged, so the .pdb holds the swapped words. An image shorter
        /// than 48 bytes makes ReadUInt32 throw, which is reported as Fail to create PDB.
        /// </summary>
        private void StoreDebugInformation()
        {
            try
            {
                TOC toc = new TOC();
                using (BinaryReader br = new BinaryReader(File.Open(_imagePath, FileMode.Open)))
                {
                    toc.intelDSP_CompilationDone = br.ReadUInt32();
                    toc.intelDSP_VirtMachCodeSegAddr = br.ReadUInt32();
                    toc.intelDSP_VirtMachCodeSegLeng = br.ReadUInt32();
                    toc.intelDSP_TextBackupSegAddr = br.ReadUInt32();
                    toc.intelDSP_TextBackupSegLeng = br.ReadUInt32();
                    toc.intelDSP_FuncSymTabAddr = br.ReadUInt32();
                    toc.intelDSP_FuncSymTabLeng = br.ReadUInt32();
                    toc.intelDSP_VarSymTabAddr = br.ReadUInt32();
                    toc.intelDSP_VarSymTabLeng = br.ReadUInt32();
                    toc.intelDSP_AutoFuncSymTabAddr = br.ReadUInt32();
                    toc.intelDSP_AutoFuncSymTabLeng = br.ReadUInt32();
                    toc.intelDSP_LastAddr = br.ReadUInt32();
                }

                string pdbFile = Path.ChangeExtension(_imagePath, ".pdb");
                // FileMode.Create replaces any earlier .pdb. BinaryWriter, like BinaryReader
                // above, uses little-endian byte order.
                BinaryWriter bw = new BinaryWriter(File.Open(pdbFile, FileMode.Create));
                bw.Write(toc.intelDSP_CompilationDone);
                bw.Write(toc.intelDSP_VirtMachCodeSegAddr);
                bw.Write(toc.intelDSP_VirtMachCodeSegLeng);
                bw.Write(toc.intelDSP_TextBackupSegAddr);
                bw.Write(toc.intelDSP_TextBackupSegLeng);
                bw.Write(toc.intelDSP_FuncSymTabAddr);
                bw.Write(toc.intelDSP_FuncSymTabLeng);
                bw.Write(toc.intelDSP_VarSymTabAddr);
                bw.Write(toc.intelDSP_VarSymTabLeng);
                bw.Write(toc.intelDSP_AutoFuncSymTabAddr);
                bw.Write(toc.intelDSP_AutoFuncSymTabLeng);
                bw.Write(toc.intelDSP_LastAddr);
                bw.Close();
            }
            catch (Exception ex)
            {
                NotifyCallback(ResponseType.Error, "Fail to create PDB");
                NotifyCallback(ResponseType.Info, ex.ToString());
            }
        }

        /// <summary>
        /// Copies CompileCode.img from the compiler folder to _imagePath, creating the target
        /// folder and deleting any old image first; the source file stays in place. It then copies
        /// CompileStat.txt next to the image, unless both full paths are equal ignoring case,
        /// because File.Copy onto the same file throws. Returns false after reporting any error,
        /// and the caller then skips the .pdb.
        /// </summary>
        private bool MoveImage()
        {
            try
            {
                string folder = Path.GetDirectoryName(_imagePath);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                    Thread.Sleep(100);
                }

                if (File.Exists(_imagePath))
                {
                    File.Delete(_imagePath);
                    Thread.Sleep(100);
                }

                File.Copy(Path.Combine(_settings.CompilerFolder, "CompileCode.img"), _imagePath, true);

                //copy statrus file to program folder
                string imageFolder = Path.GetDirectoryName(_imagePath);

                // Fix Case when setting the paths (Upper Lower case, Relative Full path)
                string from = Path.Combine(_settings.CompilerFolder, "CompileStat.txt");
                from = Path.GetFullPath(from);
                string to = Path.Combine(imageFolder, "CompileStat.txt");
                to = Path.GetFullPath(to);
                if (!string.Equals(from, to, StringComparison.InvariantCultureIgnoreCase)) 
                {
                    File.Copy(from, to, true);
                }
                return true;
            }
            catch (Exception ex)
            {

                NotifyCallback(ResponseType.Error, "Fail to create PDB");
                NotifyCallback(ResponseType.Info, ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Deletes the ASCII copy and its .pre file. These names are derived with the same rule
        /// that GenerateCommandLine used.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                string cProgramPath = Path.GetFullPath(_settings.ProgramPath);
                string asciiProgramPath = BuildAsciiPath(cProgramPath);
                if (File.Exists(asciiProgramPath))
                {
                    File.Delete(asciiProgramPath);
                }

                // For C:\proj\main_ascii.src the .pre file is C:\proj\main_ascii.pre. Each delete
                // is skipped when its file is absent, and any error is sent only as Info.
                string preFile = Path.ChangeExtension(asciiProgramPath, ".pre");
                if (File.Exists(preFile))
                {
                    File.Delete(preFile);
                }
            }
            catch (Exception ex)
            {
                NotifyCallback(ResponseType.Info, ex.ToString());
            }
        }

        #endregion

        #region Callbacks
        /// <summary>
        /// Wraps a type and text in a response carrying this build's number and the settings Tag.
        /// </summary>
        private void NotifyCallback(ResponseType type, string message)
        {
            CompileResponse ret = new CompileResponse(_settings.Num) { Response = type, Message = message, Tag = _settings.Tag };

            NotifyCallback(ret);
        }

        private void NotifyCallback(ResponseType type, string message, string path, int line)
        {
            CompileResponse ret = new CompileResponse(_settings.Num) { Response = type, Message = message, Path = path, Line = line, Tag = _settings.Tag };

            NotifyCallback(ret);
        }

        /// <summary>
        /// Filters what reaches the caller: Info responses pass only when _settings.Verbose is set,
        /// and every other type always passes. Responses handed to this overload keep whatever Tag
        /// they were given.
        /// </summary>
        private void NotifyCallback(CompileResponse ret)
        {
            if (ret.Response == ResponseType.Info)
            {
                if (_settings.Verbose)
                {
                    _callback(ret);
                }
            }
            else
            {
                _callback(ret);
            }
        }
        #endregion

        #endregion
        /// <summary>
        /// Receives status reports. It is called on the caller's thread during Build and on a
        /// worker thread after the compiler starts.
        /// </summary>
        public delegate void CompileResponseCallback(CompileResponse response);

        /// <summary>
        /// Holds twelve 32-bit words from the start of a compiled image. Each value has a plain
        /// property that stores and returns the field as is, and an intelDSP_ property whose setter
        /// swaps the bytes inside each 16-bit half while its getter returns the field as is. On a
        /// little-endian machine, setting intelDSP_LastAddr to 0x11223344 stores 0x22114433, which
        /// both getters then return.
        /// </summary>
        public class TOC
        {
            /// <summary>
            /// Backing fields start at zero; StoreDebugInformation fills each one through its
            /// intelDSP_ setter.
            /// </summary>
            uint ulCompilationDone = 0;
            uint ulVirtMachCodeSegAddr = 0;
            uint ulVirtMachCodeSegLeng = 0;
            uint ulTextBackupSegAddr = 0;
            uint ulTextBackupSegLeng = 0;
            uint ulFuncSymTabAddr = 0;
            uint ulFuncSymTabLeng = 0;
            uint ulVarSymTabAddr = 0;
            uint ulVarSymTabLeng = 0;
            uint ulAutoFuncSymTabAddr = 0;
            uint ulAutoFuncSymTabLeng = 0;
            uint ulLastAddr = 0;

            /// <summary>
            /// The plain setter writes the field without swapping, so setting CompilationDone and
            /// then reading intelDSP_CompilationDone returns the same number.
            /// </summary>
            public uint CompilationDone { get { return intelDSP_CompilationDone; } set { ulCompilationDone = value; } }
            public uint intelDSP_CompilationDone
            {
                get { return ulCompilationDone; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    // Bytes (0,1) and (2,3) are exchanged. So a file sequence 11 22 33 44 read by
                    // BinaryReader comes out as 22 11 44 33 when BinaryWriter writes it back.
                    // Every other intelDSP_ setter repeats this loop.
                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulCompilationDone = BitConverter.ToUInt32(b2, 0);
                }
            }
            /// <summary>
            /// The second word, read from bytes 4 to 7 of the image.
            /// </summary>
            public uint VirtMachCodeSegAddr { get { return intelDSP_VirtMachCodeSegAddr; } set { ulVirtMachCodeSegAddr = value; } }
            public uint intelDSP_VirtMachCodeSegAddr
            {
                get { return ulVirtMachCodeSegAddr; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulVirtMachCodeSegAddr = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint VirtMachCodeSegLeng { get { return intelDSP_VirtMachCodeSegLeng; } set { ulVirtMachCodeSegLeng = value; } }
            public uint intelDSP_VirtMachCodeSegLeng
            {
                get { return ulVirtMachCodeSegLeng; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulVirtMachCodeSegLeng = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint TextBackupSegAddr { get { return intelDSP_TextBackupSegAddr; } set { ulTextBackupSegAddr = value; } }
            public uint intelDSP_TextBackupSegAddr
            {
                get { return ulTextBackupSegAddr; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulTextBackupSegAddr = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint TextBackupSegLeng { get { return intelDSP_TextBackupSegLeng; } set { ulTextBackupSegLeng = value; } }
            public uint intelDSP_TextBackupSegLeng
            {
                get { return ulTextBackupSegLeng; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulTextBackupSegLeng = BitConverter.ToUInt32(b2, 0);
                }
            }
            /// <summary>
            /// The sixth word, read from bytes 20 to 23 of the image.
            /// </summary>
            public uint FuncSymTabAddr { get { return intelDSP_FuncSymTabAddr; } set { ulFuncSymTabAddr = value; } }
            public uint intelDSP_FuncSymTabAddr
            {
                get { return ulFuncSymTabAddr; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulFuncSymTabAddr = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint FuncSymTabLeng { get { return intelDSP_FuncSymTabLeng; } set { ulFuncSymTabLeng = value; } }
            public uint intelDSP_FuncSymTabLeng
            {
                get { return ulFuncSymTabLeng; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulFuncSymTabLeng = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint VarSymTabAddr { get { return intelDSP_VarSymTabAddr; } set { ulVarSymTabAddr = value; } }
            public uint intelDSP_VarSymTabAddr
            {
                get { return ulVarSymTabAddr; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulVarSymTabAddr = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint VarSymTabLeng { get { return intelDSP_VarSymTabLeng; } set { ulVarSymTabLeng = value; } }
            public uint intelDSP_VarSymTabLeng
            {
                get { return ulVarSymTabLeng; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulVarSymTabLeng = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint AutoFuncSymTabAddr { get { return intelDSP_AutoFuncSymTabAddr; } set { ulAutoFuncSymTabAddr = value; } }
            public uint intelDSP_AutoFuncSymTabAddr
            {
                get { return ulAutoFuncSymTabAddr; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulAutoFuncSymTabAddr = BitConverter.ToUInt32(b2, 0);
                }
            }
            public uint AutoFuncSymTabLeng { get { return intelDSP_AutoFuncSymTabLeng; } set { ulAutoFuncSymTabLeng = value; } }
            public uint intelDSP_AutoFuncSymTabLeng
            {
                get { return ulAutoFuncSymTabLeng; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulAutoFuncSymTabLeng = BitConverter.ToUInt32(b2, 0);
                }
            }
            /// <summary>
            /// The twelfth and last word, read from bytes 44 to 47, which is why the image must
            /// hold at least 48 bytes.
            /// </summary>
            public uint LastAddr { get { return intelDSP_LastAddr; } set { ulLastAddr = value; } }
            public uint intelDSP_LastAddr
            {
                get { return ulLastAddr; }
                set
                {
                    //--- get all the bytes of a UInt32 --- 
                    byte[] b = BitConverter.GetBytes(value);
                    //--- you need a buffer with the same size: 
                    byte[] b2 = new byte[b.Length];

                    for (int i = 0; i < b.Length; i += 2)
                    {
                        //--- start swapping:
                        b2[i] = b[i + 1];
                        b2[i + 1] = b[i];
                    }
                    ulLastAddr = BitConverter.ToUInt32(b2, 0);
                }
            }
        }
    }
}
