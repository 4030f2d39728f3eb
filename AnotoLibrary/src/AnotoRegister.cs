/*
 * Registers and unregisters pad layout files and this application's name with a registration
 * manager object, which all methods share. Pads are found in the PADs folder beside the directory
 * that holds this assembly. Each pad is unregistered by file name and then registered by full
 * path, and the registering methods discard errors per call. DynamicRegister copies a new pad into
 * that folder, registers it, and then re-registers the application. Unregister does the reverse
 * and does not catch errors.
 */
using System;
using System.Security.Permissions;

using System.IO;
using System.Reflection;

using ANOTOMAESTROREGISTRATION;


namespace AnotoLibrary
{
	public class AnotoRegister
	{
        /// <summary>
        /// Created once in the constructor and used by every method.
        /// </summary>
        private IRegistrationManager2 registrationManager;

        public AnotoRegister()
        {
            registrationManager = new RegistrationManager2Class();
        }



        public void Register()
        {
            // Pads are registered before the application.
            RegisterPads();
            RegisterApplication();
        }

        public void RegisterApplication()
        {
            try
            {
                registrationManager.RegisterApplication(AnotoInkDataReceiver.APP_NAME);
            }
            catch (Exception)
            { }
        }

        public void RegisterPads()
        {
            // If the assembly sits in <app>\bin, the search is for <app>\PADs. The pattern is an
            // exact name, so the loop runs at most once.
            DirectoryInfo appDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.Parent;

            foreach (DirectoryInfo directory in appDirectory.GetDirectories(AnotoInkDataReceiver.PAD_DIRECTORY_NAME))
            {
                FileInfo[] padFiles = directory.GetFiles("*.pad");
                foreach (FileInfo padFile in padFiles)
                {
                    try
                    {
                        // Unregistering first means an existing registration is replaced. A
                        // failure in either call is discarded so that the remaining pads are still
                        // processed.
                        registrationManager.UnregisterPaper(padFile.Name);
                    }
                    catch (Exception)
                    { }
                    try
                    {
                        registrationManager.RegisterPaper(padFile.FullName);
                    }
                    catch (Exception)
                    { }
                }
            }
        }

        public void Register(string padFileName)
        {
            try
            {
                // The same path string is passed to both the unregister and the register calls.
                registrationManager.UnregisterPaper(padFileName);
            }
            catch (Exception)
            { }
            try
            {
                registrationManager.RegisterPaper(padFileName);
            }
            catch (Exception)
            { }
        }

        public void DynamicRegister(FileInfo padFile)
        {
            DirectoryInfo appDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.Parent;
            string padDestinationFileName = Path.Combine(appDirectory.FullName, AnotoInkDataReceiver.PAD_DIRECTORY_NAME + Path.DirectorySeparatorChar + padFile.Name);
            // If a pad of the same name is already present, nothing happens, so an existing pad is
            // never replaced. File.Copy throws if the PADs folder is missing.
            if (!File.Exists(padDestinationFileName))
            {
                File.Copy(padFile.FullName, padDestinationFileName);
                Register(padDestinationFileName);
                // The application is re-registered after the new layout is registered. Unlike
                // RegisterApplication, an error from this unregister call propagates.
                registrationManager.UnregisterApplication(AnotoInkDataReceiver.APP_NAME); 
                RegisterApplication();
            }
        }

        public void Unregister()
        {
            DirectoryInfo appDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.Parent;

            // There is no try/catch here, so the first failing call stops all the unregistrations
            // that follow it.
            registrationManager.UnregisterApplication(AnotoInkDataReceiver.APP_NAME);
            foreach (DirectoryInfo directory in appDirectory.GetDirectories(AnotoInkDataReceiver.PAD_DIRECTORY_NAME))
            {
                FileInfo[] padFiles = directory.GetFiles("*.pad");
                foreach (FileInfo padFile in padFiles)
                    registrationManager.UnregisterPaper(padFile.Name);
            }
        }
	}
}
