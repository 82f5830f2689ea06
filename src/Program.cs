/*
 * Console entry point that prints a banner and its own version, picks an update XML file, and
 * hands it with a test flag to runUpgrades, whose Update does the work. By default the file sits
 * next to the executable with the same base name, and a /F: switch can replace it. Any exception
 * is reported as an abort message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CMSystemUpdate
{
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int FreeConsole();

        static void Main(string[] args)
        {
            string fileName = "";
            bool testMode = false;

            try
            {
                Console.WriteLine("Card Manager System Upgrade");
                Console.WriteLine("Copyright Contoso Ltd (c) 2013");
                Console.WriteLine("");

                Assembly assembly = Assembly.GetExecutingAssembly();
                Console.WriteLine("Version {0}", assembly.GetName().Version.ToString());

                fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // For example, an executable at C:\Tools\Upd.exe gives C:\Tools\Upd.xml.
                fileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".xml");

                for (int i = 0; i != args.Length; i++)
                {
                    if (args[i].StartsWith("/F:") || args[i].StartsWith("/f:"))
                    {
                        // Takes everything after the three-character prefix, and a later /F:
                        // replaces an earlier one.
                        fileName = args[i].Substring(3, args[i].Length - 3);
                    }

                    // Any argument starting with /T or /t sets test mode, so /Test matches too.
                    if (args[i].StartsWith("/T") || args[i].StartsWith("/t"))
                    {
                        testMode = true;
                    }

                    // Exits at once without printing usage or reading any file.
                    if (args[i].StartsWith("/?") || args[i].ToLower().StartsWith("/help"))
                    {
                        return;
                    }
                }

                Console.WriteLine("Update file {0}", fileName);

                // Only a missing file is caught here; unreadable XML is reported inside
                // runUpgrades, and Complete is printed in both cases.
                if (File.Exists(fileName))
                {
                    runUpgrades u = new runUpgrades(fileName, testMode);
                    u.Update();
                    u = null;
                }
                else
                {
                    Console.WriteLine("Aborting update file does not exist");
                }

                Console.WriteLine("Complete");
            }
            catch (Exception exp)
            {
                Console.WriteLine("Aborting an error has occured \r\n{0}", exp.Message);
            }
        }
    }
}
