using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AnotoLibrary;
using Microsoft.Win32;
using NotesInkRetriever;
using NotesInkRetriever.UI;
using Xunit;

public class NotesTests
{
    /// <summary>
    /// Settings key under the current user; its notesFolder value is the folder where the tests
    /// below find the notes files and log.txt.
    /// </summary>
    const string SETTINGS = @"SOFTWARE\PrilaTro\GardeTix Anoto InkRetriever";
    /// <summary>
    /// One pen, one page 1000 by 1400, and two strokes of two points each; the first stroke's
    /// colour 16744512 is 0xFF8040, so its bytes from low to high are 64, 128 and 255.
    /// </summary>
    const string NEW_BOOK = "pen AB-12\npage 1.2.3.4#0 1000 1400\n"
        + "stroke 16744512 2 100.25,200.5,0,40 101,201,10,60\nstroke 0 1.5 300,300,0,10 310,305,12,20\n";
    readonly DirectoryInfo notes;

    public NotesTests()
    {
        notes = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "notes-tests"));
        if (notes.Exists)
            notes.Delete(true);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SETTINGS))
            key.SetValue("notesFolder", notes.FullName);
    }

    /// <summary>
    /// Runs the call; each book name dialog that opens meanwhile is given to answer, from a timer
    /// of the dialog's own message loop. Returns how many opened.
    /// </summary>
    static int answering(Action<Form> answer, Action call)
    {
        int dialogs = 0;
        // A Windows Forms timer ticks only through a message loop running on this thread; while
        // call blocks in a modal dialog, that dialog's loop runs the ticks, so when no dialog
        // opens nothing is answered and the count stays 0.
        using (Timer timer = new Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.OfType<InputBox>().FirstOrDefault(f => f.Tag == null);
                if (form == null)
                    return;
                // Marking the form keeps a later tick from answering the same dialog again before
                // it has closed, which would also count it twice.
                form.Tag = "answered";
                dialogs++;
                answer(form);
            };
            timer.Start();
            call();
        }
        return dialogs;
    }

    /// <summary>Hands the pen data to the plug-in as the pen service does.</summary>
    static int deliver(string penData, Action<Form> answer)
    {
        return answering(answer, () => new AnotoInkDataReceiver().Notify("notes", Encoding.UTF8.GetBytes(penData)));
    }

    static ComboBox books(Form form)
    {
        // The combo box is found by its control name, so renaming it in the dialog breaks these
        // tests.
        return (ComboBox)form.Controls["comboBoxBooks"];
    }

    static void typeAndPressEnter(Form form, string text)
    {
        // Clicking the AcceptButton does what pressing Enter does in the dialog.
        books(form).Text = text;
        ((Button)form.AcceptButton).PerformClick();
    }

    /// <summary>The ink of a notes file, after checking the preamble and the ink's length.</summary>
    string[] inkOf(string fileName)
    {
        string text = File.ReadAllText(Path.Combine(notes.FullName, fileName));
        // At most four parts, so the newlines inside the ink stay in the last part: version,
        // document type, the ink's byte count, then the ink.
        string[] parts = text.Split(new[] { '\n' }, 4);
        Assert.Equal(new[] { "v3.0", "VO_INK_DOCUMENT" }, parts.Take(2));
        Assert.Equal(int.Parse(parts[2]), Encoding.ASCII.GetByteCount(parts[3]));
        // Empty entries are dropped, so a trailing newline adds no line.
        return parts[3].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void ANewBookIsNamedInTheDialog()
    {
        string title = null, prompt = null;
        // Exactly one dialog opens for a page that has no book yet.
        Assert.Equal(1, deliver(NEW_BOOK, form =>
        {
            title = form.Text;
            prompt = form.Controls["labelPrompt"].Text;
            typeAndPressEnter(form, "Work");
        }));
        Assert.Equal(AnotoNotesManager.GARDETIX_ANOTO_IR, title);
        Assert.Equal("Type a new book name or choose an existing book:", prompt);

        string[] ink = inkOf("1-2-3_Work__Page4.notes");
        Assert.Equal(3, ink.Length);
        // Sizes and line widths are scaled by 0.3 as floats: 1000 by 1400 gives 300 420, width 2
        // gives 0.6000000238418579 and 1.5 gives 0.45000001788139343; points are x and y in
        // eighths, then delta time and force, so 100.25,200.5,0,40 gives 802 1604 0 40.
        Assert.StartsWith("page 300 420", ink[0]);
        // Pen coordinates are kept in eighths, the colour's low byte is red.
        Assert.EndsWith(" 255 64 128 255 0.6000000238418579 126 802 1604 0 40 808 1608 10 60", ink[1]);
        // Colour 0 gives 0 0 0 after the leading 255, and the points 300,300 and 310,305 give 2400
        // 2400 and 2480 2440.
        Assert.EndsWith(" 255 0 0 0 0.45000001788139343 126 2400 2400 0 10 2480 2440 12 20", ink[2]);
    }

    [Fact]
    public void MoreInkForABookIsAddedToItsFiles()
    {
        deliver(NEW_BOOK, form => typeAndPressEnter(form, "Work"));
        Assert.Equal(0, deliver("pen AB-12\npage 1.2.3.4#0 1000 1400\nstroke 255 1 5,5,0,1\npage 1.2.3.5#0 1000 1400\nstroke 255 1 7,7,0,1\n",
            form => form.Close()));

        string[] ink = inkOf("1-2-3_Work__Page4.notes");
        // Three lines from the first delivery plus the new stroke; 5,5 in eighths is 40 40.
        Assert.Equal(4, ink.Length);
        Assert.EndsWith(" 40 40 0 1", ink[3]);
        // Index 1 is the first stroke after the page line; 7 times 8 is 56.
        Assert.EndsWith(" 56 56 0 1", inkOf("1-2-3_Work__Page5.notes")[1]);
    }

    [Fact]
    public void AnotherInstanceAsksAgainAndACancelGivesTheDefaultName()
    {
        deliver(NEW_BOOK, form => typeAndPressEnter(form, "Work"));
        object[] listed = null;
        // With #7 after the same page address the plug-in asks again, and the dialog lists the
        // existing book Work.
        Assert.Equal(1, deliver(NEW_BOOK.Replace("#0", "#7"), form =>
        {
            listed = books(form).Items.Cast<object>().ToArray();
            form.Close();
        }));
        Assert.Equal(new object[] { "Work" }, listed);
        // Closing the dialog names the book with today's date followed by New book, and the ink
        // goes to that file rather than to Work's.
        Assert.Equal(3, inkOf("1-2-3_" + DateTime.Now.ToString("yyyy MM dd-") + "New book__Page4.notes").Length);
    }

    [Fact]
    public void TheDialogStripsForbiddenCharactersAndRefusesBlankNames()
    {
        bool blankAccepted = true;
        string pasted = null, result = null;
        answering(form =>
        {
            ComboBox box = books(form);
            // Of c/d*"e: only cde is kept, so the slash, star, double quote and colon are
            // stripped.
            box.Text = "c/d*\"e:";
            pasted = box.Text;
            box.Text = "   ";
            // A name of spaces only leaves the OK button disabled.
            blankAccepted = form.Controls["buttonOK"].Enabled;
            typeAndPressEnter(form, "x");
        }, () => result = InputBox.Show("title", "prompt", new string[0]));
        Assert.Equal("x", result);
        Assert.Equal("cde", pasted);
        Assert.False(blankAccepted);
    }

    [Fact]
    public void TheNotesFolderIsCreatedWhereTheSettingsSay()
    {
        // The folder from the settings is returned and created, though the constructor deleted it.
        Assert.Equal(notes.FullName, AnotoNotesManager.getNotesFolder().FullName);
        Assert.True(Directory.Exists(notes.FullName));

        // Without the registry value the standard folder under Personal is used; it is deleted
        // first so that its creation can be seen, and Directory.Delete without recursion throws if
        // that folder is not empty.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SETTINGS))
            key.DeleteValue("notesFolder");
        string standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GardeTix Documents", "notes", "AnotoBooks");
        if (Directory.Exists(standard))
            Directory.Delete(standard);
        AnotoNotesManager.getNotesFolder();
        Assert.True(Directory.Exists(standard));
    }

    [Fact]
    public void FailuresAreLoggedNotThrown()
    {
        // A stroke before any page is refused by the pen data parser; the plug-in writes the
        // failure to log.txt instead of throwing out of Notify, which deliver does not catch.
        deliver("pen AB-12\nstroke 0 1 1,1,0,1\n", form => form.Close());
        Assert.Contains("In NotesInkManagment", File.ReadAllText(Path.Combine(notes.FullName, "log.txt")));

        // A notes file whose preamble is not v3.0 is refused: the failure is logged and the file
        // is left as it was.
        File.WriteAllText(Path.Combine(notes.FullName, "1-2-3_Work__Page4.notes"), "v2.0\n");
        deliver(NEW_BOOK, form => form.Close());
        Assert.Contains("Unknown file format", File.ReadAllText(Path.Combine(notes.FullName, "log.txt")));
        Assert.Equal("v2.0\n", File.ReadAllText(Path.Combine(notes.FullName, "1-2-3_Work__Page4.notes")));
    }
}
