/*
 * Checks that AnotoInkDataReceiver's Category is read from the first line of categories.txt beside
 * its assembly, and that pen data of the forms category is written unchanged as .pgc files into an
 * Incoming folder under My Documents. A file name holds the date and time to the second, the pen
 * id and a counter, which goes up instead of overwriting when two deliveries fall in the same
 * second.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AnotoLibrary;
using Xunit;

public class ReceiverTests
{
    [Fact]
    public void CategoryIsTheFirstLineOfCategoriesTxt()
    {
        string categories = Path.Combine(Path.GetDirectoryName(typeof(AnotoInkDataReceiver).Assembly.Location), "categories.txt");
        Assert.Equal(File.ReadLines(categories).First(), new AnotoInkDataReceiver().Category);
    }

    [Fact]
    public void FormsDataIsSavedByteForByteWithoutOverwriting()
    {
        // Removed first so that the Incoming folder holds only the two files written here.
        string documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Vision Objects");
        if (Directory.Exists(documents))
            Directory.Delete(documents, true);
        byte[] data = Encoding.UTF8.GetBytes("pen AB-12\npage 1.2.3.4#0 1000 1400\nstroke 0 1 1,1,0,1\n");

        AnotoInkDataReceiver receiver = new AnotoInkDataReceiver();
        // Both deliveries fall in the same second.
        while (DateTime.Now.Millisecond > 500)
            Thread.Sleep(10);
        receiver.Notify("visionobjects::forms", data);
        receiver.Notify("visionobjects::forms", data);

        string[] files = Directory.GetFiles(Path.Combine(documents, "GardeTix InkRetriever", "PGCFiles", "Forms", "Incoming")).OrderBy(f => f).ToArray();
        Assert.Equal(2, files.Length);
        // Date, time to the second, the pen id from the pen record, then counter 1.
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_AB-12_1\.pgc$", Path.GetFileName(files[0]));
        // The second delivery gets counter 2 in an otherwise equal name.
        Assert.Equal(files[0].Replace("_1.pgc", "_2.pgc"), files[1]);
        Assert.All(files, file => Assert.Equal(data, File.ReadAllBytes(file)));
    }
}
