/*
 * Saves pen-captured pages into .notes files in a folder, with one file per segment, shelf, book,
 * page and book name. SaveToNotes sorts the request's pages by instance. For each page it reuses
 * the book name of the most recently written matching file (instance 0), keeps the current name
 * while the instance stays the same, or asks the user to pick one from the names already in the
 * folder. A missing file is written by Notes3Writer; an existing file has its first line checked
 * before strokes are added. The folder location and UI language come from registry values, and
 * failures are written to log.txt in the output folder.
 */
namespace NotesInkRetriever
{
    using System;
    using System.IO;
    
    using System.Collections;

    using System.Text.RegularExpressions;

    using Microsoft.Win32;

    using Anoto.Service;

    using NotesInkRetriever.GardeTixInk;
    using System.Resources;
    using System.Reflection;
    using System.Globalization;
    using System.Threading;

    public class AnotoNotesManager 
    {
        private AnotoNotesManager()
        {
            // empty constructor
        }
        
        /// <summary>
        /// Arguments are segment, shelf, book, page, book name, so page 4 of segment 1, shelf 2,
        /// book 3 in book "Work" gives "1-2-3_Work__Page4.notes"; the same pattern is reused with
        /// "*" for directory searches and with regex fragments to read the book name back.
        /// </summary>
        private static string FILE_NAME_PATTERN = "{0}-{1}-{2}_{4}__Page{3}.notes";
        public static string GARDETIX_ANOTO_IR = "GardeTix Anoto InkRetriever";
        private static string STUDIO_REGISTRY = "GardeTix Studio";
        private static string STUDIO_UILOCALEKEY = "UILocale";

        /// <summary>
        /// Processes the pen request's pages into outDir; log.txt there is recreated on each call,
        /// and the first exception stops the remaining pages and is logged, not rethrown.
        /// </summary>
        public static void SaveToNotes(object o, DirectoryInfo outDir)
        {
            PenRequest penRequest = new PenRequestClass();
            ((IPenRequest2)penRequest).Initialize(o); 
        
            AbstractNotesWriter noteWriter = new Notes3Writer();
            // These two values carry across iterations and decide whether the next page can reuse
            // the book name chosen for the previous one; -1 means no page has been handled yet.
            int currentInstance = -1;
            string currentBook = null;

            StreamWriter log = new StreamWriter(outDir + @"\log.txt");
            try
            {
                // Sorting by instance puts all pages of one instance in a row, so the book name is
                // asked for once per instance change.
                ArrayList orderedPages = orderPagesByBookInstance(((IPenRequest2)penRequest).Pages);

                foreach (RequestPage page in orderedPages)
                {
                    AnotoPageAddress anotoAddress = new AnotoPageAddress(((IRequestPage2)page).PageAddress);
                    log.WriteLine("SaveToNotes - page address : " + ((IRequestPage2)page).PageAddress);
                    // Trace for instances 0, 0, 1: the first 0 looks up the newest file for its
                    // segment/shelf/book; the second 0 keeps that name since the instance is
                    // unchanged; the 1 clears the name, so the user is asked, and further
                    // instance-1 pages keep the answer. A lookup that finds nothing also leads to
                    // the prompt.
                    if (anotoAddress.Instance == 0 && (currentBook == null || currentBook == string.Empty))
                        currentBook = getExistingBookFor(outDir, anotoAddress);
                    else if (currentInstance != anotoAddress.Instance)
                        currentBook = null;
                
                    // Ask user for surface bookname if necessary
                    if (currentBook == null || currentBook == string.Empty)
                    {
                        log.WriteLine("currentInstance = " + currentInstance);
                        // The prompt offers the distinct book names already used in outDir;
                        // chooseBookName returns a generated unique name when the user enters
                        // nothing.
                        currentBook = chooseBookName(getAllExistingBooksIn(outDir));
                    }
                
                    // If user has not cancelled
                    if (currentBook != null && currentBook != string.Empty)
                    {
                        // Number fields come from the page address and the name from the lookup or
                        // prompt, so one book name maps to one file per segment/shelf/book/page.
                        string notesFullFilename = outDir.FullName 
                                                    + Path.DirectorySeparatorChar 
                                                    + string.Format(FILE_NAME_PATTERN,
                                                                    anotoAddress.Segment, 
                                                                    anotoAddress.Shelf, 
                                                                    anotoAddress.Book, 
                                                                    anotoAddress.Page, 
                                                                    currentBook);

                        if (!File.Exists(notesFullFilename))
                            noteWriter.createNewDocument(notesFullFilename, page);
                        else
                            addStrokesToNotesFile(notesFullFilename, page, log);
                    }
                    
                    // Set only after the page is handled, so the comparison above always sees the
                    // previous page's instance.
                    currentInstance = anotoAddress.Instance;
                }
            }
            catch (Exception e)
            {
                log.WriteLine("SaveToNotes - exception message: " + e.Message + Environment.NewLine + "trace: " + e.StackTrace);
            }
            finally
            {
                log.Close();
            }
        }

        /// <summary>
        /// Copies the page collection into an ArrayList and sorts it by ascending instance;
        /// ArrayList.Sort is not stable, so pages sharing an instance may come out in any order.
        /// </summary>
        private static ArrayList orderPagesByBookInstance(RequestPages requestPages)
        {
            ArrayList resul = new ArrayList();
            foreach (RequestPage page in requestPages)
            {
                resul.Add(page);
            }
            resul.Sort(new CompareBookByInstanceAsc());
            return resul;
        }

        /// <summary>
        /// Reads only the first line, which must equal Notes3Writer.NOTES_V3; any other line, or
        /// none in an empty file, raises an exception that is logged, and the page's strokes are
        /// not added.
        /// </summary>
        private static void addStrokesToNotesFile(string filename, RequestPage p, StreamWriter log)
        {
            FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader reader = new StreamReader(file);

            try
            {
                AbstractNotesWriter noteWriter;

                string content = reader.ReadLine();
                if (content.Equals(Notes3Writer.NOTES_V3))
                {
                    noteWriter = new Notes3Writer();
                }
                else
                {
                    throw new Exception("Unknown file format");
                }
                // The reader is closed before the writer reopens the same file, because the stream
                // was opened with read-only sharing.
                reader.Close();
                noteWriter.addStrokesToPage1(filename, p);
            }
            catch (Exception e)
            {
                log.WriteLine("addStrokesToNotesFile Error = " + e.Message + Environment.NewLine + "trace: " + e.StackTrace);
                reader.Close();
            }
        }

        /// <summary>
        /// Uses the notesFolder value under the current user's registry key when present, otherwise
        /// a folder under the user's documents, and creates the folder if missing.
        /// </summary>
        public static DirectoryInfo getNotesFolder()
        {
            // Get notes folder from registry entry (if any)
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\PrilaTro\" +
                                GARDETIX_ANOTO_IR);
           
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\GardeTix Documents\notes\AnotoBooks";
            if (key != null) {
                folder = key.GetValue("notesFolder", folder).ToString();
                key.Close();
            }
    
            DirectoryInfo dir = new System.IO.DirectoryInfo(folder);
            if (!dir.Exists)
                dir.Create();

            return dir;
        }

        #region DocumentLibrary management
        /// <summary>
        /// Returns the book name of the most recently written file with the same segment, shelf and
        /// book, or null when no file exists or its name does not match.
        /// </summary>
        private static string getExistingBookFor(DirectoryInfo directory, AnotoPageAddress pageAddress)
        {
            string filenamePattern2Search, filename;
            string resul = null;

            // 1. Search any file with given segment/shelf/book
            filenamePattern2Search = string.Format(FILE_NAME_PATTERN, 
                                            pageAddress.Segment, 
                                            pageAddress.Shelf, 
                                            pageAddress.Book, 
                                            "*", 
                                            "*");
            // The search pattern looks like "1-2-3_*__Page*.notes", matching every page and book
            // name for that segment/shelf/book.
            FileInfo[] fileInfoList = directory.GetFiles(filenamePattern2Search);

            // 2. Get file with bookname (book is unique key) of the most recent written file
            filename = getLastModifiedFile(fileInfoList);

            // 3. Get bookname
            resul = extractGroupValue(filename, 
                                      string.Format(FILE_NAME_PATTERN, 
                                                    pageAddress.Segment, 
                                                    pageAddress.Shelf, 
                                                    pageAddress.Book, 
                                                    @"\d+", 
                                                    "(?<bookname>.+)"), 
                                      "bookname");
            
            // The name was taken with the regex form "1-2-3_(?<bookname>.+)__Page\d+.notes",
            // applied to the file name without its folder.
            return resul;
        }

        /// <summary>
        /// Collects distinct book names from the files matching the pattern, in the order GetFiles
        /// returns them, skipping names the digit-only regex rejects.
        /// </summary>
        private static string[] getAllExistingBooksIn(DirectoryInfo directory)
        {
            ArrayList resul = new ArrayList();
            string filenamePattern2Search = string.Format(FILE_NAME_PATTERN,
                                "*", "*", "*", "*", "*");
            FileInfo[] fileInfoList = directory.GetFiles(filenamePattern2Search);

            foreach (FileInfo fileInfo in fileInfoList)
		    {
                // Requires digits in the four number fields, so "1-2-3_Work__Page4.notes" yields
                // "Work" while a name with letters in a number field is skipped.
                string bookeName = extractGroupValue(fileInfo.Name, 
                                                    string.Format(FILE_NAME_PATTERN, 
                                                                  @"\d+", @"\d+", @"\d+", @"\d+",
                                                                  "(?<bookname>.+)"), 
                                                    "bookname");
                if (bookeName != null && bookeName != string.Empty && !resul.Contains(bookeName))
                    resul.Add(bookeName);
            }
            return (string[])resul.ToArray(typeof(string));
        }

        /// <summary>
        /// Sorts the array in place, newest write time first, and returns only the file name; an
        /// empty array gives null.
        /// </summary>
        private static string getLastModifiedFile(FileInfo[] files)
        {
            if(files.Length <= 0)
                return null;
            Array.Sort(files, new CompareFileByLastWriteTimeDesc());
            return files[0].Name;
        }
        #endregion

        /// <summary>
        /// Returns the named group from the first match, or null for null or empty input or no
        /// match; the pattern is unanchored, so a match can start inside the input.
        /// </summary>
        private static string extractGroupValue(string input, string pattern, string group)
        {
            string resul = null;
            if(input == null || input == string.Empty)
                return resul;

            Regex regexPattern = new Regex(pattern);
            Match match = regexPattern.Match(input);

            if (match.Success)
                resul = match.Groups[group].Value;

            return resul;
        }

        #region chooseBookName user interaction
        private static string chooseBookName(string[] books)
        {
            string resul = null; 

            ResourceManager res = getResourceManager();
            // The UI culture is set before the input box is shown so the resource label is looked
            // up in that language; an empty registry result gives the invariant culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(getCurrentUICulture());
        
            resul = UI.InputBox.Show(GARDETIX_ANOTO_IR, 
                                     res.GetString("LabelChooseBookText"),
                                     books);
            // Empty input gets the current date plus "New book"; if that name exists " 1" is
            // appended, then " 2" and so on until it differs from every existing name.
            if (resul == null || resul == string.Empty)
	        {
                string defaultBookName = DateTime.Now.ToString("yyyy MM dd-") + "New book";
                int i = 0;
                resul = defaultBookName;
                ArrayList booksAsArrayList = new ArrayList(books);
                while (booksAsArrayList.Contains(resul))
                {
                    i++;
                    resul = defaultBookName + " " + i;
                }
	        }
            return resul;
        }

        private static ResourceManager getResourceManager() 
        {
            return new ResourceManager("NotesInkRetriever.localization.NotesIRResource", 
                                       Assembly.GetExecutingAssembly());
        }

        #endregion
        #region Get registry values

        /// <summary>
        /// Reads UILocale from the local machine key and turns underscores into hyphens, so "fr_FR"
        /// becomes "fr-FR"; a missing key or value gives an empty string.
        /// </summary>
        private static string getCurrentUICulture() 
        {
            string resul = string.Empty;

            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PrilaTro\" +
                                STUDIO_REGISTRY);
            if (key == null) {
                return resul;
            }

            object value = key.GetValue(STUDIO_UILOCALEKEY);
            key.Close();
            if (value != null) {
                resul = value.ToString().Replace('_', '-');
            }

            return resul;
        }

        #endregion
    }

    #region IComparer Members
    /// <summary>
    /// Orders FileInfo objects newest first, because the arguments are passed to DateTime.Compare
    /// in reverse.
    /// </summary>
    public class CompareFileByLastWriteTimeDesc : IComparer
    {
        #region IComparer Members
        public int Compare(object a, object b)
        {
            return Compare((FileInfo)a, (FileInfo)b);
        }
        #endregion

        public int Compare(FileInfo a, FileInfo b)
        {
            DateTime timeA = a.LastWriteTime;     
            DateTime timeB = b.LastWriteTime;
            return DateTime.Compare(timeB, timeA);
        }
    }
    
    /// <summary>
    /// Orders pages by the instance parsed from their address, lowest first; an address that does
    /// not parse counts as instance 0.
    /// </summary>
    public class CompareBookByInstanceAsc : IComparer
    {
        #region IComparer Members
        public int Compare(object x, object y)
        {
            return Compare((RequestPage)x, (RequestPage)y);
        }
        #endregion

        public int Compare(RequestPage x, RequestPage y)
        {
            AnotoPageAddress addressX = new AnotoPageAddress(((IRequestPage2)x).PageAddress);     
            AnotoPageAddress addressY = new AnotoPageAddress(((IRequestPage2)y).PageAddress);
            if (addressX.Instance < addressY.Instance)
                return -1;
            else if (addressX.Instance > addressY.Instance)
                return 1;
            return 0;
        }
    }

    #endregion
    
    /// <summary>
    /// Holds the numeric parts of an address string of the form segment.shelf.book.page#instance.
    /// </summary>
    class AnotoPageAddress {
        
	    int _segment;
	    int _shelf;
	    int _book;
	    int _page;
	    int _instance;
		
	    /// <summary>
	    /// Here every field is -1, whereas the string constructor leaves all fields at 0 when the
	    /// address does not match.
	    /// </summary>
	    public AnotoPageAddress() {
		    _segment = -1;
		    _shelf = -1;
		    _book = -1;
		    _page = -1;
		    _instance = -1;
	    }

	    public AnotoPageAddress(string pageAdress) {
		    Regex pattern = new Regex(@"^(?<segment>\d+).(?<shelf>\d+).(?<book>\d+).(?<page>\d+)#(?<instance>\d+)");
		    Match match = pattern.Match(pageAdress);

		    if (match.Success) {
			    // int.Parse throws OverflowException for digit runs too large for an int.
			    _segment = int.Parse(match.Groups["segment"].Value);
			    _shelf   = int.Parse(match.Groups["shelf"].Value);
			    _book    = int.Parse(match.Groups["book"].Value);
			    _page    = int.Parse(match.Groups["page"].Value);
			    _instance= int.Parse(match.Groups["instance"].Value);
		    }
	    }
		
	    public int Segment {
		    get { return _segment; }
	    }

	    public int Shelf {
		    get { return _shelf; }
	    }
		
	    public int Book {
		    get { return _book; }
	    }
		
	    public int Page {
		    get { return _page; }
	    }
		
	    public int Instance {
		    get { return _instance; }
	    }
    }
}
