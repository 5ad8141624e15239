/*
 * Holds process-wide static build state: device lists, parsed license entries, platform settings,
 * macros and build variables, plus a cache of JSON option files. Loaders fill each part from
 * files, and lookups read them back. LoadVariables must run before HasVariable, GetVariable,
 * SetVariable or GetDevice without a device. LoadMacros must run before MacroExpand or
 * GetPlatformSetting, and PlatformSettings must be assigned before GetPlatformSetting. MacroExpand
 * ties the parts together by substituting ${name} references with macro values when platform
 * settings are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Igor
{
    class BuildEnv
    {
        /// <summary>
        /// Null until LoadDevices runs, and GetDevice reads it whenever Program.Device is set.
        /// </summary>
        public static YYDictionary<string, object> Devices = null;
        public static YYDictionary<string,string> License = null;
        /// <summary>
        /// LicenseFile receives the license text with DOCTYPE lines removed, and RemoteLicenseFile
        /// receives the raw file text.
        /// </summary>
        public static string LicenseFile = "";
        public static string RemoteLicenseFile = "";

        public static YYDictionary<string, string> PlatformSettings = null;

        public static YYDictionary<string, object> Macros;

        /// <summary>
        /// Keyed by file path. Only files that exist and parse are stored here, so missing or
        /// broken files are read again on every call.
        /// </summary>
        private static YYDictionary<string, YYDictionary<string, object>> s_JsonCache = new YYDictionary<string, YYDictionary<string, object>>();

        public static YYDictionary<string, object> variables;

        public static void LoadDevices(string devicesfile)
        {
            try
            {
                Devices = (YYDictionary<string, object>)new JsonParser(File.ReadAllText(devicesfile)).Decode();
            }
            catch
            {
                // Any failure, whether an unreadable file, bad JSON or a root that is not an
                // object, leaves an empty device list rather than null.
                Devices = new YYDictionary<string, object>();
            }
        }

        public static YYDictionary<string, object> GetDevice(string platform, bool _fInhibitError = false)
        {
            // With no device chosen, the target options JSON file named by the "targetOptions"
            // variable is used, or an empty dictionary if that variable is absent.
            if (Program.Device == null)
            {
                if(!HasVariable("targetOptions"))
                {
                    return new YYDictionary<string, object>();
                }
                return GetJsonOptions(GetVariable("targetOptions"));
            }
            
            // Lookup order for the device name is a direct key under the platform, then the "User"
            // sub-dictionary, then "Auto". The first match wins. An unknown platform returns an
            // empty dictionary without a warning.
            if (Devices.ContainsKey(platform))
            {
                YYDictionary<string, object> platformDevices = Devices[platform] as YYDictionary<string, object>;
                if (platformDevices.ContainsKey(Program.Device))
                {
                    return platformDevices[Program.Device] as YYDictionary<string, object>;
                }
                if (platformDevices.ContainsKey("User"))
                {
                    YYDictionary<string, object> userlist = platformDevices["User"] as YYDictionary<string, object>;
                    if (userlist.ContainsKey(Program.Device))
                    {
                        return userlist[Program.Device] as YYDictionary<string, object>;
                    }
                }
                if (platformDevices.ContainsKey("Auto"))
                {
                    // There may or may not be an Auto dictionary
                    YYDictionary<string, object> autodict = platformDevices["Auto"] as YYDictionary<string, object>;
                    if (autodict.ContainsKey(Program.Device))
                    {
                        return autodict[Program.Device] as YYDictionary<string, object>;
                    }
                }

                // The device wasn't found
                if (!_fInhibitError)
                {
                    Console.Error.WriteLine("Warning! unable to find device \"{0}\", valid devices are ...", Program.Device);
                    // The valid-name listing flattens "Auto" and "User" so that their device names
                    // are printed instead of the group names.
                    foreach (var key in platformDevices.Keys)
                    {
                        if (key == "Auto" || key == "User")
                        {
                            foreach (var child_key in (platformDevices[key] as YYDictionary<string, object>).Keys)
                            {
                                Console.Error.WriteLine("\"{0}\"", child_key);
                            }
                        }
                        else
                        {
                            Console.Error.WriteLine("\"{0}\"", key);
                        }
                    }
                }
            }
            return new YYDictionary<string, object>();
        }

        public static void LoadLicense(string licenseFile)
        {
            // A missing file leaves License and both text fields unchanged.
            if (File.Exists(licenseFile))
            {
                RemoteLicenseFile = File.ReadAllText(licenseFile);

                // Clean out <!DOCTYPE ...
                string[] lines = File.ReadAllLines(licenseFile);
                StringBuilder sb = new StringBuilder();
                foreach (string line in lines)
                {
                    // A line is dropped only when it contains both "DOCTYPE" and "DTD". Kept lines
                    // are joined without newlines.
                    if (!line.Contains("DOCTYPE") || !line.Contains("DTD"))
                    {
                        sb.Append(line);
                    }
                }
                LicenseFile = sb.ToString();

                // Create an XML reader settings object to prohibit DTD processing and ignore comments:
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                // DTD processing is prohibited, so any DOCTYPE that survives the filter above
                // makes Load throw.
                settings.DtdProcessing = DtdProcessing.Prohibit;

                using (var licenseFileStream = new MemoryStream(Encoding.UTF8.GetBytes(LicenseFile)))
                using (var reader = XmlReader.Create(licenseFileStream, settings))
                {
                    XmlDocument doc = new XmlDocument { XmlResolver = null };

                    doc.Load(reader);
                    License = new YYDictionary<string, string>();
                    string key = string.Empty;
                    // Plist-style pairs are read in order. A key element's text is lowercased and
                    // remembered, and the next non-key element is stored under it. For example,
                    // <key>Name</key><string>X</string> gives License["name"] = "X". Pairs inside
                    // a nested dict are flattened into the same dictionary.
                    foreach (XmlNode node in doc.SelectNodes("/plist/dict/*"))
                    {
                        if (node.Name == "dict")
                        {
                            foreach (XmlNode child in node.ChildNodes)
                            {
                                if (child.Name == "key") key = child.InnerText.ToLower();
                                else
                                {
                                    License.Add(key, child.InnerText);
                                }
                            }
                        }
                        else if (node.Name == "key")
                        {
                            key = node.InnerText.ToLower();
                        }
                        else
                        {
                            License.Add(key, node.InnerText);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An exact key is tried first. For a dotted name the text after the last dot is tried
        /// next, so "a.b.version" falls back to "version". Found values are macro-expanded, but
        /// _default is returned as given.
        /// </summary>
        public static string GetPlatformSetting(string input, string _default="")
        {
            string result = _default;
            if (PlatformSettings.ContainsKey(input))
            {
                result = MacroExpand(PlatformSettings[input]);
            }
            else if (input.Contains('.'))
            {
                string subkey = input.Substring(input.LastIndexOf('.') + 1);
                if (PlatformSettings.ContainsKey(subkey))
                {
                    result = MacroExpand(PlatformSettings[subkey]);
                }
            }
            return result;
        }

        public static bool LoadMacros(string _filePath)
        {
            try
            {
                // On failure the previous Macros value is kept and false is returned.
                Macros = (YYDictionary<string, object>)new JsonParser(File.ReadAllText(_filePath)).Decode();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to load Macros from " + _filePath);
                Console.WriteLine(e.Message);
                return false;
            }

            Console.WriteLine("Loaded Macros from " + _filePath);
            return true;
        }

        public static void LoadVariables(string filename)
        {
            // Exceptions from reading or parsing propagate to the caller.
            variables = (YYDictionary<string, object>)new JsonParser(File.ReadAllText(filename)).Decode();
        }

        public static bool HasVariable(string varname)
        {
            return variables.ContainsKey(varname);
        }

        public static string GetVariable(string varname)
        {
            // The stored value must be a string, or the cast throws.
            return (string)variables[varname];
        }

        public static void SetVariable(string varname, string value)
        {
            variables[varname] = value;
        }

        // Helper function to avoid the duplication of bt and rt on the commandline
        public static string GetBuildTypeCommandline(bool _exe)
        { 
            // For example, _exe true with Runtime "YYC" gives " /bt=exe /rt=yyc".
            return " /bt=" + (_exe ? "exe" : "run") + " /rt=" + Program.Runtime.ToLower();
        }

        // Macro expansion helper - expands macros of format ${macroname} from the global macros or the given dictionary
        public static String MacroExpand(string _text, YYDictionary<string, string> _dict = null)
        {
            // Search start position. It moves past unknown macros so that they stay in the text
            // and are not looked up again.
            int init_padding = 0;

            while (true)
            {
                int i = _text.IndexOf("${", init_padding);
                if (i < 0) break;

                int j = _text.IndexOf("}", i);
                if (j < 0) break;

                String replacement;
                String lastText = _text;
                // The name between "${" and "}". An unclosed "${" ends expansion. The next search
                // restarts at i, so macros inside a replacement are expanded as well. For example,
                // with Macros {a:"x"}, "${a}/${b}" becomes "x/${b}": b is unknown, init_padding
                // moves to 5, and no further "${" is found.
                String key = _text.Substring(i + 2, j - (i + 2));
                // search global macros
                if (Macros.TryGetValue(key, out object macro))
                {
                    _text = _text.Remove(i, j - i + 1);
                    // Macro values must be strings, or the cast throws.
                    _text = _text.Insert(i, (string)macro);
                    // Stops when a macro's value is exactly its own reference, which would
                    // otherwise be found again at the same position forever.
                    if (_text == lastText) break;
                }
                else if (_dict != null && _dict.TryGetValue(key, out replacement))
                {
                    // search given dictionary last
                    _text = _text.Remove(i, j - i + 1);
                    _text = _text.Insert(i, replacement);
                    if (_text == lastText) break;
                }
                else
                {
                    init_padding = j;
                }
            }
            return _text;
        }
        // returns a JSON options dictionary
        public static YYDictionary<string, object> GetJsonOptions(string _path)
        {
            YYDictionary<string, object> options = null;

            // A cache hit returns the same dictionary instance each time, so changes a caller
            // makes are seen by later callers.
            if (s_JsonCache.ContainsKey(_path))
            {
                options = s_JsonCache[_path];
            }
            else
            {
                try
                {
                    Console.WriteLine("Options: " + _path);

                    if (File.Exists(_path))
                    {
                        string json = File.ReadAllText(_path);

                        if (string.IsNullOrEmpty(json))
                        {
                            // An empty file is cached as an empty dictionary, so it is not read
                            // again.
                            s_JsonCache[_path] = new YYDictionary<string, object>();
                        }
                        else
                        {
                            s_JsonCache[_path] = (YYDictionary<string, object>)new JsonParser(json).Decode();
                        }

                        options = s_JsonCache[_path];
                    }
                    else
                    {
                        Console.WriteLine("Failed to load Options from " + _path);
                        // Neither this empty result nor the one in the catch block is cached.
                        options = new YYDictionary<string, object>();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed to load Options from " + _path);
                    Console.WriteLine(e.Message);
                    options = new YYDictionary<string, object>();
                }
            }

            return options;
        }

        public static void SetEnvironmentVariables(YYDictionary<string, string> _env)
        {
            foreach (var key in _env.Keys)
            {
                // Sets variables for the current process only. In .NET an empty or null value
                // removes the variable.
                Environment.SetEnvironmentVariable(key, _env[key]);
            }
        }
    }
}
