/*
 * Receives pen data through the IDataReceiver callback and routes it by category string. Data from
 * the forms category is written as a new .pgc file in an incoming folder under the user's
 * Documents folder. Every other category is handed to AnotoNotesManager, and any exception there
 * is written to a log file in the notes folder. The constructor creates the incoming folder, so a
 * form write can rely on it existing.
 */
using Anoto.Notification;
using System;
using Anoto.Service;
using Anoto.Util;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using NotesInkRetriever;

namespace AnotoLibrary
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("66F485D2-B7D9-451d-960F-43CE8B843FC1")]
	[ProgId("AnotoLibrary.AnotoInkDataReceiver")]
	public class AnotoInkDataReceiver : IDataReceiver
	{
        /// <summary>
        /// Built from the namespace and class name, so it equals the ProgId above. AnotoRegister
        /// uses it to register and unregister the application.
        /// </summary>
        public static readonly string APP_NAME = typeof(AnotoInkDataReceiver).Namespace + "." + typeof(AnotoInkDataReceiver).Name;

        /// <summary>
        /// Name of the subfolder that AnotoRegister searches for .pad files, in the parent of the
        /// assembly's directory.
        /// </summary>
        public const string PAD_DIRECTORY_NAME="PADs";

        private string incomingPgcFileFolder;

        public AnotoInkDataReceiver()
		{
            incomingPgcFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Vision Objects"+Path.DirectorySeparatorChar+
            "GardeTix InkRetriever"+Path.DirectorySeparatorChar+
            "PGCFiles"+Path.DirectorySeparatorChar+
            "Forms"+Path.DirectorySeparatorChar+
            "Incoming");
            if (!Directory.Exists(incomingPgcFileFolder))
            {
                Directory.CreateDirectory(incomingPgcFileFolder);
            }
		}

		public void Notify(string cat, object inData)
		{
            // The match is exact and case-sensitive; any other value goes to the notes path. A
            // null category throws here.
            if (cat.Equals("visionobjects::forms"))
            {
                FormInkManagment(cat, inData);
                return;
            }
            NotesInkManagment(cat, inData);
		}

        public string Category
        {
            get
            {
                // The file is read on every access, and there is no caching.
                FileInfo file = new FileInfo(Assembly.GetExecutingAssembly().Location);
                string folderPath = file.DirectoryName;

                // Only the first line of categories.txt, next to this assembly, is returned.
                StreamReader tr = new StreamReader(folderPath + Path.DirectorySeparatorChar +"categories.txt");
                string result = tr.ReadLine();
                tr.Close();
                return result;
            }
        }


        private void FormInkManagment(string cat, object inData)
        {
            PenRequest penRequest = new PenRequestClass();
            penRequest.Initialize(inData);
            string penId = penRequest.PenId;
            DateTime now = DateTime.Now;
            string datePart = now.ToString("yyyy-MM-dd_HH-mm-ss");
            // The timestamp only resolves to whole seconds, so a numeric suffix is appended to
            // keep names unique.
            string filename = datePart + "_" + penId;
            int nextIndex = 1;
            string fullFileName="";
            bool found = false;
            // Indices are probed from 1 upward until the path does not exist. For example, if
            // <stamp>_<pen>_1.pgc and _2.pgc already exist, the data is written to _3.pgc.
            while (!found)
            {
                fullFileName = incomingPgcFileFolder + Path.DirectorySeparatorChar + filename + "_" + nextIndex + ".pgc";
                FileInfo fi = new FileInfo(fullFileName);
                if (!fi.Exists)
                {
                    found = true;
                }
                else
                {
                    nextIndex++;
                }
            }
            IFile file = new FileClass();
            file.Write(fullFileName, inData);
        }

        private void NotesInkManagment(string cat, object inData)
        {
            try
            {
                AnotoNotesManager.SaveToNotes(inData, AnotoNotesManager.getNotesFolder());
            }
            catch (Exception e)
            {
                // The StreamWriter overwrites log.txt, so only the most recent failure is kept. It
                // records a marker line, the full exception text and the message.
                StreamWriter outputFile = new StreamWriter(AnotoNotesManager.getNotesFolder().FullName + "\\log.txt");
                outputFile.WriteLine("In NotesInkManagment");
                outputFile.WriteLine(e);//stack
                outputFile.WriteLine(e.Message);
                outputFile.Close();
            }
        }

	}
}
