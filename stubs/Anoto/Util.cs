// Stand-in for the pen service's COM interop types (Anoto.Util): writes delivered pen data to a file.
namespace Anoto.Util
{
    using System.IO;

    public interface IFile
    {
        void Write(string fileName, object data);
    }

    public class FileClass : IFile
    {
        public void Write(string fileName, object data)
        {
            File.WriteAllBytes(fileName, (byte[])data);
        }
    }
}
