using System;
using AnotoLibrary;

namespace CalvaFen
{
    class Program
    {
        /// <summary>
        /// Index order is relied on by Main: position 0 means register and 1 means unregister, so
        /// reordering or inserting entries changes which action runs.
        /// </summary>
        static string[] commands = { "/register", "/unregister" };

        /// <summary>
        /// Find a command in the array of known commands.
        /// </summary>
        /// <param name="name">The name of the command to find.</param>
        /// <returns>The command index or -1 if not found.</returns>
        static int FindCommand(string name)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                // Equals is ordinal and case-sensitive, so "/Register" is rejected.
                if (commands[i].Equals(name))
                {
                    return i;
                }
            }
            return -1;
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Validate the command line. There should be 1 arg and it should
            // match one of the known commands.
            int command;
            // The assignment sits inside the condition so command is only read after a successful
            // match; short-circuiting skips FindCommand when the count is wrong.
            if (args.Length != 1 || (command = FindCommand(args[0])) == -1)
            {
                Console.Error.WriteLine("Usage: CalvaFen /register");
                Console.Error.WriteLine("       CalvaFen /unregister");
                return;
            }

            // Do the command.
            AnotoRegister evmetixRegister = new AnotoRegister();
            if (command == 0)
            {
                evmetixRegister.Register();
            }
            else if (command == 1)
            {
                evmetixRegister.Unregister();
            }
        }
    }
}
