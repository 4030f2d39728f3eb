// Stand-in for the pen service's registration manager (ANOTOMAESTROREGISTRATION): the service's
// registry of applications and paper layouts, kept in Anoto/registrations.txt under the local
// application data folder, one line each: "application <name>" or "paper <file name>".
namespace ANOTOMAESTROREGISTRATION
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public interface IRegistrationManager2
    {
        void RegisterApplication(string name);
        void UnregisterApplication(string name);
        void RegisterPaper(string fileName);
        void UnregisterPaper(string fileName);
    }

    public class RegistrationManager2Class : IRegistrationManager2
    {
        private static string registrationsFile()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Anoto");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "registrations.txt");
        }

        public void RegisterApplication(string name)
        {
            add("application " + name);
        }

        public void UnregisterApplication(string name)
        {
            remove("application " + name);
        }

        public void RegisterPaper(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("No paper layout " + fileName, fileName);
            add("paper " + Path.GetFileName(fileName));
        }

        public void UnregisterPaper(string fileName)
        {
            remove("paper " + Path.GetFileName(fileName));
        }

        private static List<string> read()
        {
            string file = registrationsFile();
            return File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
        }

        private static void add(string line)
        {
            List<string> lines = read();
            if (!lines.Contains(line))
            {
                lines.Add(line);
                File.WriteAllLines(registrationsFile(), lines);
            }
        }

        private static void remove(string line)
        {
            List<string> lines = read();
            if (!lines.Remove(line))
                throw new ArgumentException("Not registered: " + line);
            File.WriteAllLines(registrationsFile(), lines);
        }
    }
}
