/*
 * Reads an XML update manifest and, for each child of the root named system in any case, decides
 * whether a program must be installed or updated. It compares the version of a file under an
 * application directory, read from the current user's registry, against a required minimum. Update
 * loads the document into XMLDoc and calls UpgradeSystem for each entry. UpgradeSystem gathers the
 * entry's settings, uses getFileVersion and splitVersion, and launches the chosen program through
 * runProgram unless test mode is set. Errors are caught at each level and written to the console
 * rather than thrown.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using Microsoft.Win32;

namespace CMSystemUpdate
{
    public class runUpgrades
    {
        private string updateXMLfile = "";
        /// <summary>
        /// When true, UpgradeSystem prints its decisions but never calls runProgram.
        /// </summary>
        private bool _testMode; 
        
        /// <summary>
        /// Set by loadXMLFile, so Update must load it before walking the entries.
        /// </summary>
        protected XmlDocument XMLDoc;

        public runUpgrades(string xmlFile, bool testMode)
        {
            try
            {
                updateXMLfile = xmlFile;
                _testMode = testMode;
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
        }

        /// <summary>
        /// A new document is created on each call; an unreadable or malformed file prints the
        /// message and returns false, so Update processes no entry.
        /// </summary>
        private bool loadXMLFile()
        {
            try
            {
                XMLDoc = new XmlDocument();
                XMLDoc.Load(updateXMLfile);
                return true;
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
            return false;
        }

        public void Update()
        {
            try
            {
                if (!loadXMLFile())
                {
                    return;
                }

                // Only direct children of the root are checked, and the root's own name is
                // ignored. UpgradeSystem catches its own errors, so one bad entry does not stop
                // the later ones.
                foreach (XmlNode n in XMLDoc.DocumentElement.ChildNodes)
                {
                    if (n.Name.ToLower() == "system")
                    {
                        UpgradeSystem(n);
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }
        }

        //
        // get a child node's text
        //
        private string getChildNodeText(XmlNode x)
        {
            try
            {
                // Text is returned only when the node has exactly one text child; no content,
                // child elements or mixed content give "".
                if (x.ChildNodes.Count == 1 && x.FirstChild.NodeType == XmlNodeType.Text)
                {
                    return x.FirstChild.Value;
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }

            return "";
        }

        private string GetRegistryStringVal(string strItem,  string strKey)
        {
            RegistryKey regkey;
            string strSubKeyPart;
            string ret = "";
            // Every lookup starts at this fixed per-user key, and a non-empty strKey selects a
            // subkey beneath it.
            strSubKeyPart = @"Software\Exponential\Card Manager\2.0";
           
            if (strKey != "")
            {
                strSubKeyPart = strSubKeyPart + @"\" + strKey;
            }

            // Opens the current users node for reading only
            regkey = Registry.CurrentUser.OpenSubKey(strSubKeyPart,
                                                     false);

            // A missing key leaves ret as "", so callers combine the file name with an empty
            // folder.
            if (regkey != null)
            {
                // The cast throws if the value exists but is not a string; a missing value or key
                // gives "".
                ret = (string)regkey.GetValue(strItem, "");
                regkey.Close();
            }

            return ret;
        }

        private string getFileVersion(string file, string location, out int major, out int minor, out int release, out int build)
        {
            // -1 in every part tells the caller the file was not found or not read.
            major = minor = release = build = -1;

            try
            {
                string path = "";

                // CS reads App Path and adds a System folder. L and any other value, including an
                // empty location, use App Path itself.
                switch (location)
                {
                    case "CS":  // corecene system
                        {
                            path = GetRegistryStringVal("App Path", "");
                            path = Path.Combine(path, "System");
                        }
                        break;
                    case "L":  // Local path
                    default:
                        path = GetRegistryStringVal("App Path", "");
                        break;
                }

                // TrimEnd with an empty array trims trailing white space. For App Path C:\App,
                // location CS and file a.dll, the path is C:\App\System\a.dll.
                path = Path.Combine(path.TrimEnd(new char[] { }), file);
                Console.WriteLine("Checking File {0}", path);

                // UpgradeSystem tests for the "****" marker to choose installing over updating. An
                // exception returns "" instead, which is not treated as missing.
                if (!System.IO.File.Exists(path))
                {
                    major = minor = release = build = -1;
                    return "****";
                }

                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(path);

                // FileBuildPart goes into release and FilePrivatePart into build, matching the
                // four-part order splitVersion produces.
                major = myFileVersionInfo.FileMajorPart;
                minor = myFileVersionInfo.FileMinorPart;
                release = myFileVersionInfo.FileBuildPart;
                build = myFileVersionInfo.FilePrivatePart;

                return myFileVersionInfo.FileVersion;
            }

            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }

            return "";
        }

        private string splitVersion(string version, out int major, out int minor, out int release, out int build)
        {
            major = 0;
            minor = 0;
            release = 0;
            build = 0;

            try
            {
                string[] parts = version.Split(new char[] { '.' });

                if (parts.Length > 0) int.TryParse(parts[0], out major);
                if (parts.Length > 1) int.TryParse(parts[1], out minor);
                if (parts.Length > 2) int.TryParse(parts[2], out release);
                if (parts.Length > 3) int.TryParse(parts[3], out build);

                // The normalised string is only a convenience; UpgradeSystem uses just the out
                // values.
                return String.Format("{0}.{1}.{2}.{3}", major, minor, release, build);
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }

            return "";
        }

        private bool CheckOSVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            Version ver = os.Version;

            // The runas verb, which asks for elevation, is used only on Windows NT version 6 and
            // later.
            if (os.Platform == PlatformID.Win32NT && ver.Major >= 6)
            {
                return true;
            }
            return false;
        }

        private bool runProgram(string filename)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(filename);

                start.Verb = (CheckOSVersion() ? "runas" : "");

                using (Process proc = Process.Start(start))
                {
                    // Waits for the program to end, so entries run one after another. Start
                    // failures are printed, and true is returned in every case.
                    proc.WaitForExit();
                }

            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
            }

            return true;
        }

        private bool UpgradeSystem(XmlNode upgradeNode)
        {
            string file = "";
            string location = "";
            string minVersion = "";
            string installFile = "";
            string updateFile = "";

            int f_major, f_minor, f_release, f_build;
            int major, minor, release, build;

            string version;

            try
            {
                // A later element with the same name overwrites an earlier one. For version,
                // non-empty inner text wins over the value attribute.
                foreach (XmlNode n in upgradeNode)
                {
                    switch (n.Name.ToLower())
                    {
                        case "file":
                            {
                                if (n.Attributes["name"] != null) file = n.Attributes["name"].Value;
                                if (n.Attributes["location"] != null) location = n.Attributes["location"].Value;
                            }
                            break;
                        case "version":
                            {
                                if (n.Attributes["value"] != null) minVersion = n.Attributes["value"].Value;
                         
                                if (n.InnerText != "")
                                {
                                    minVersion = n.InnerText;
                                }
                            }
                            break;
                        case "install":
                            {
                                if (n.InnerText != "")
                                {
                                    installFile = n.InnerText;
                                }
                            }
                            break;
                        case "update":
                            {
                                if (n.InnerText != "")
                                {
                                    updateFile = n.InnerText;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }

                Console.WriteLine("File {0}", file);
                Console.WriteLine("Location {0}", location);
                Console.WriteLine("Version {0}", minVersion);
                Console.WriteLine("Install {0}", installFile);
                Console.WriteLine("Update {0}", updateFile);

                // check assemlby version
                version = getFileVersion(file, location, out f_major, out f_minor, out f_release, out f_build);
                Console.WriteLine("File Version {0}.{1}.{2}.{3}", f_major, f_minor, f_release, f_build);
                splitVersion(minVersion, out major, out minor, out release, out build);

                if (version != "****")
                {
                    if (major < f_major) return true;
                    if (major == f_major)
                    {
                        if (minor < f_minor) return true;
                        if (minor == f_minor)
                        {
                            if (release < f_release) return true;
                            if (release == f_release && build <= f_build) return true;
                        }
                    }

                    // assembly found but is out of date so update
                    // run the upgrade i.e. a bat or EXE
                    if (updateFile != "")
                    {
                        // A relative path is checked against the process's current directory, not
                        // App Path.
                        if (!File.Exists(updateFile))
                        {
                            Console.WriteLine("Upgrade required but file not found {0}", updateFile);
                            return true;
                        }

                        Console.WriteLine("Upgrading");
                        // The message is printed even in test mode, so a dry run shows what would
                        // have run.
                        if (!_testMode)
                        {
                            runProgram(updateFile);
                        }
                    }
                }
                else
                {
                    // A missing file with no install element does nothing and still returns true.
                    if (installFile != "") 
                    {
                        if (!File.Exists(installFile))
                        {
                            Console.WriteLine("INstall required but file not found {0}", installFile);
                            return true;
                        }
                        Console.WriteLine("Installing");
                        if (!_testMode) 
                        {
                            runProgram(installFile);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp.Message);
                // false is returned only here, and Update ignores the result.
                return false;
            }
            return true;
        }
    }
}
