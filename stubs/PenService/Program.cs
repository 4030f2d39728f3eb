// Stand-in for the pen service, only the part that hands pen data to a receiver plug-in:
// it creates the receiver by its ProgId, prints its Category, and calls Notify with the given
// category and the bytes of the pen data file.
namespace PenService
{
    using System;
    using System.IO;
    using Anoto.Notification;

    class Program
    {
        const string RECEIVER_PROG_ID = "AnotoLibrary.AnotoInkDataReceiver";

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: PenService <category> <pen data file>");
                return 1;
            }
            // There is no COM here: the ProgId is the receiver's full type name in AnotoLibrary.dll.
            IDataReceiver receiver = (IDataReceiver)Activator.CreateInstance(Type.GetType(RECEIVER_PROG_ID + ", AnotoLibrary", true));
            Console.WriteLine(receiver.Category);
            receiver.Notify(args[0], File.ReadAllBytes(args[1]));
            return 0;
        }
    }
}
