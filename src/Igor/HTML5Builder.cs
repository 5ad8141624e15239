/*
 * Builds, deploys, runs and packages the html5 target: it writes an options.ini from the platform
 * JSON options, runs the asset compiler, then fills the output folder with the index page, splash
 * image, icon and injected environment values. Run deploys unless rerunning, starts a local web
 * server on a chosen port with an allowed-IP list, and opens a browser on it. The browser is
 * opened either through the system or through a Selenium WebDriver that streams the page's debug
 * div to the console until an end marker appears. Package deploys and then zips or copies the
 * output folder, adding the results to the program manifest, while GetBuildOptions assembles the
 * asset compiler argument string from machine settings. The methods share state through the static
 * BuildEnv variables and macros, so outputFolder, platformConfig and runtimeLocation need to be
 * set before they run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using OpenQA.Selenium.Support.Extensions;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Edge;

using System.Runtime.InteropServices;
using System.Text.Json;

namespace Igor
{
    /// <summary>
    /// Target builder for the html5 machine type; each stage calls the one before it: Package calls
    /// Deploy, Run calls Deploy unless rerunning, and Deploy calls Compile(bool).
    /// </summary>
    class HTML5Builder : BaseTargetBuilder
    {
        /// <summary>
        /// Key identifying this builder; the same "html5" key is used below for the target mask and
        /// the device lookup.
        /// </summary>
        public override string MachineTypeName()
        {
            return "html5";
        }

        /// <summary>
        /// Writes options.ini when platformConfig is set, then runs the asset compiler; _exe only
        /// affects the build-type part of the command line. The ini is rebuilt from scratch on each
        /// call, so keys from an earlier build don't carry over.
        /// </summary>
        public void Compile(bool _exe)
        {
            Console.WriteLine("OptionsIni");

            // Without platformConfig no options.ini is written here, and any existing one is left
            // as it is.
            if (BuildEnv.HasVariable("platformConfig"))
            {
                YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

                string options_ini_path = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "options.ini");
                // Deleting first and creating the folder lets the write succeed both on a fresh
                // output folder and on a rebuild.
                if (File.Exists(options_ini_path))
                {
                    File.Delete(options_ini_path);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(options_ini_path));

                List<string> lines = new List<string>();
                lines.Add("[HTML5]");

                // The version option comes in two shapes: a JSON object with major, minor, build
                // and revision keys, or a dotted string.
                if (PlatformOptions.ContainsKey("option_html5_version"))
                {
                    YYDictionary<string, object> versionDict = PlatformOptions["option_html5_version"] as YYDictionary<string, object>;
                    if (versionDict != null)
                    {
                        lines.Add("MajorVersion=" + versionDict["major"].ToString());
                        lines.Add("MinorVersion=" + versionDict["minor"].ToString());
                        lines.Add("BuildVersion=" + versionDict["build"].ToString());
                        lines.Add("RevisionVersion=" + versionDict["revision"].ToString());
                    }
                    else
                    {
                        Version version = new Version(PlatformOptions["option_html5_version"] as string);
                        lines.Add("MajorVersion=" + version.Major.ToString());
                        lines.Add("MinorVersion=" + version.Minor.ToString());
                        lines.Add("BuildVersion=" + version.Build.ToString());
                        lines.Add("RevisionVersion=" + version.Revision.ToString());
                    }
                }

                if (PlatformOptions.ContainsKey("option_html5_browser_title"))
                {
                    // The title is written between double quotes, taken from the option without
                    // changes.
                    lines.Add("DisplayName=\"" + (PlatformOptions["option_html5_browser_title"] as string) + "\"");
                }

                // Each of these three options is a switch plus an id: the switch is parsed from
                // its text with bool.Parse, so "True" or "false" work and other text throws, and
                // the id is lower-cased before being quoted into the ini.
                if (PlatformOptions.ContainsKey("option_html5_use_facebook") && bool.Parse(PlatformOptions["option_html5_use_facebook"].ToString()))
                {
                    lines.Add("Facebook=\"" + (PlatformOptions["option_html5_facebook_id"] as string).ToLower() + "\"");
                }

                if (PlatformOptions.ContainsKey("option_html5_flurry_enable") && bool.Parse(PlatformOptions["option_html5_flurry_enable"].ToString()))
                {
                    lines.Add("FlurryId=\"" + (PlatformOptions["option_html5_flurry_id"] as string).ToLower() + "\"");
                }

                if (PlatformOptions.ContainsKey("option_html5_google_analytics_enable") && bool.Parse(PlatformOptions["option_html5_google_analytics_enable"].ToString()))
                {
                    lines.Add("TrackingID=\"" + (PlatformOptions["option_html5_google_tracking_id"] as string).ToLower() + "\"");
                }

                File.WriteAllLines(options_ini_path, lines);
            }

            // The command line starts from the assetCompiler variable; debug builds add the
            // debugger port and then /debug before the build-type arguments, e.g. "<compiler>
            // /dbgp=6502 /debug" followed by what GetBuildTypeCommandline returns.
            string command_line = BuildEnv.GetVariable("assetCompiler");

            if (Program.IsDebug)
            {
                command_line += " /dbgp=" + BuildEnv.GetVariable("debuggerPort");
            }

            if (Program.IsDebug) command_line += " /debug";
            command_line += BuildEnv.GetBuildTypeCommandline(_exe);

            // The pre and post build hooks bracket the asset compiler call, so they run even when
            // no options.ini was written.
            PreBuildStep();

            Program.ExecuteAssetCompiler(command_line);

            PostBuildStep();
        }

        /// <summary>
        /// Callback signature for StartWebServerAndBrowser: it receives the URL with localhost
        /// replaced by the machine IP, plus the browser path and display name, before any browser
        /// is started.
        /// </summary>
        public delegate void DelegatePreStartBrowser(string _url, string _browser, string _browserDisplayName);

        //-------------------------------------------------------------------------------------
        public void Deploy(bool _exe)
        {
            // Deploy always recompiles first, then arranges the output folder that the compile has
            // just written.
            Compile(_exe);

            Console.WriteLine("[Deploy] Copy Assets/Included files to target dir");

            // A default index.html is copied unconditionally so the output has a page even without
            // platformConfig; the branch below replaces it.
            System.IO.File.Copy(System.IO.Path.Combine(HTML5RuntimeLocation, "index.html"), System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "index.html"), true);

            string datafiles = System.IO.Path.Combine(BuildEnv.GetVariable("projectDir"), "datafiles");

            if (BuildEnv.HasVariable("platformConfig"))
            {
                Console.WriteLine("PlatformOptions");

                YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));

                Console.WriteLine("DoIndexFile");

                string index_name = "index.html";
                // option_html5_outputname renames the index page and defaults to index.html; the
                // same name is used later for code injection and by Run to build the URL.
                if (PlatformOptions.TryGetValue("option_html5_outputname", out var val))
                {
                    index_name = (val as string);
                }

                // The default copy is removed and copied again under the output name, so a renamed
                // page doesn't leave a second index.html behind.
                System.IO.File.Delete(System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "index.html"));
                System.IO.File.Copy(System.IO.Path.Combine(HTML5RuntimeLocation, "index.html"), System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), index_name), true);

                // A missing option, an empty value or "use_default" all keep the runtime's page;
                // otherwise the named file is looked up under the project's datafiles folder.
                string index_file_name = (PlatformOptions.ContainsKey("option_html5_index") ? PlatformOptions["option_html5_index"] as string : "use_default");
                if (!String.IsNullOrEmpty(index_file_name) && ("use_default" != index_file_name))
                {
                    string src_path = Path.Combine(datafiles, index_file_name);

                    if (File.Exists(src_path))
                    {
                        string dest_path = System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), index_name);
                        Console.WriteLine("Copy: " + src_path + " to " + dest_path);

                        if (File.Exists(dest_path))
                        {
                            File.Delete(dest_path);
                        }

                        // The custom page overwrites the runtime page copied above.
                        File.Copy(src_path, dest_path);

                        // The copy of the same data file inside the output's game folder is then
                        // deleted, so the page only appears as the index; the folder name falls
                        // back to "html5game" when the option isn't a string.
                        string html5_game_folder = (PlatformOptions["option_html5_foldername"] as string ?? "html5game");

                        // Delete the src path
                        File.Delete(Path.Combine(BuildEnv.GetVariable("outputFolder"), html5_game_folder, index_file_name));
                    }
                    else
                    {
                        // A named page that isn't found in datafiles is treated as the default,
                        // which also changes the splash decision below.
                        index_file_name = "use_default";
                    }
                }

                Console.WriteLine("DoSplash");

                // Unlike the folder option above, these options are read by direct index with no
                // ContainsKey check.
                string splashPath = PlatformOptions["option_html5_splash_png"] as string;
                string html5_game_folder_Splash = (PlatformOptions["option_html5_foldername"] as string);

                Utils.ForceDirectories(Path.Combine(BuildEnv.GetVariable("outputFolder"), html5_game_folder_Splash));
                // The splash image is copied when the splash is on, a loading bar is set, or a
                // custom index page is in use; its source path is macro-expanded first and the
                // target is always splash.png in the game folder.
                bool usesplash = Convert.ToBoolean(PlatformOptions["option_html5_usesplash"]);
                string loadingbar = PlatformOptions["option_html5_loadingbar"] as string;
                if (usesplash || !String.IsNullOrEmpty(loadingbar) || (index_file_name != "use_default"))
                {
                    System.IO.File.Copy(BuildEnv.MacroExpand(splashPath,null), System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), html5_game_folder_Splash, "splash.png"), true);
                }

                Console.WriteLine("DoCodeInjection");

                // The map is filled by the three calls below and then handed to the extension
                // handler before the index page is expanded.
                YYDictionary<string, string> envDict = new YYDictionary<string, string>();
                // Build variables are exposed with the "VELVERO" prefix and macros with
                // "YYMACROS_". Extension data is added after them, so the same map holds all three
                // for the expansion below.
                Utils.AddDictionaryToEnv(envDict, BuildEnv.variables, "VELVERO");
                Utils.AddDictionaryToEnv(envDict, BuildEnv.Macros, "YYMACROS_");
                Utils.AddExtensionDataToEnv(envDict);

                Program.HandleHTML5Extensions(envDict);

                // Expansion runs in place on the renamed or custom index page, replacing
                // placeholders in it with values from envDict, so it has to come after all the Add
                // calls and the extension handler.
                Utils.FileExpandEnvironmentVariables(System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), index_name), envDict, false, true);

                Console.WriteLine("DoIcon");

                // The icon option is also read by direct index, macro-expanded, and written as
                // favicon.ico at the output root.
                string iconPath = PlatformOptions["option_html5_icon"] as string;

                System.IO.File.Copy(BuildEnv.MacroExpand(iconPath,null), System.IO.Path.Combine(BuildEnv.GetVariable("outputFolder"), "favicon.ico"), true);
            }

            Console.WriteLine("Igor complete.");
        }

        /// <summary>
        /// A plain compile uses the non-exe build type; Package is the only caller here that passes
        /// true through Deploy.
        /// </summary>
        public override void Compile()
        {
            Compile(false);
        }

        /// <summary>
        /// A rerun skips deploying and the pre and post run hooks, and only restarts the server and
        /// browser on the existing output.
        /// </summary>
        public override void Run()
        {
            if (Program.IsRerun)
            {
                Console.WriteLine("Igor complete.");
            }
            else
            {
                PreRunStep();
                Deploy(false);
                PostRunStep();
            }

            // Platform options are read again here because a rerun never went through Deploy; with
            // no platformConfig an empty map is used.
            YYDictionary<string, object> PlatformOptions = (BuildEnv.HasVariable("platformConfig") ? BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig")) : new YYDictionary<string, object>());

            string index_name = (PlatformOptions.ContainsKey("option_html5_outputname") ? PlatformOptions["option_html5_outputname"].ToString() : "");

            string port = BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.default_webserver_port", "51264");
            string address = BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.default_web_address", "http://localhost");
            string allowedIps = BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.default_allowed_ips", "");

            YYDictionary<string, object> TargetOptions = BuildEnv.GetDevice("html5");

            StartWebServerAndBrowser(BuildEnv.GetVariable("outputFolder"), index_name, port, address, allowedIps, TargetOptions);
        }

        /// <summary>
        /// Starts the local web server on _folder, opens _path in a browser, and blocks until the
        /// server exits; on the Selenium path it instead returns when the game ends or an error
        /// occurs, without waiting for the server.
        /// </summary>
        public static void StartWebServerAndBrowser(string _folder, string _path, string port, string address, string allowedIps, YYDictionary<string, object> TargetOptions, DelegatePreStartBrowser _onPreStartBrowser = null, bool _enableDebugProxy = false)
        {
            // If port is set to RANDOM, change to random port
            if (port == "RANDOM")
            {
                // Seeding with process id XOR tick count makes two builds started together
                // unlikely to pick the same port; Next's upper bound is exclusive, so ports run
                // from 49152 to 65534.
                port = new Random(Process.GetCurrentProcess().Id ^ Environment.TickCount).Next(49152, 65535).ToString();
            }

            // A non-empty device port wins over both the setting and RANDOM, since it is applied
            // after the random choice.
            if( TargetOptions.ContainsKey("server_port") )
            {
                if (!string.IsNullOrEmpty(TargetOptions["server_port"] as string))
                    port = TargetOptions["server_port"] as string;
            }

            if( TargetOptions.ContainsKey("server_ips") )
            {
                if (!String.IsNullOrEmpty(TargetOptions["server_ips"] as string))
                {
                    allowedIps = TargetOptions["server_ips"] as string;
                }
            }

            string machine_ip = WindowsBuilder.GetLocalIP();
            string[] machine_ip_parts = machine_ip.Split('.');

            if (machine_ip_parts.Length >= 4)
            {
                if (String.IsNullOrEmpty(allowedIps))
                {
                    allowedIps = String.Format("{0}.{1}.{2}.0/24", machine_ip_parts[0], machine_ip_parts[1], machine_ip_parts[2]);
                }
                else
                {
                    allowedIps = String.Format("{3};{0}.{1}.{2}.0/24", machine_ip_parts[0], machine_ip_parts[1], machine_ip_parts[2], allowedIps);
                }
            }

            if (TargetOptions.ContainsKey("webserver_address"))
            {
                if (!String.IsNullOrEmpty(TargetOptions["webserver_address"] as string))
                    address = TargetOptions["webserver_address"] as string;
            }

            // Browser arguments from the device entry are used by the Firefox and Chrome drivers,
            // the Mac open -n launch and a named non-Edge browser elsewhere; the other launch
            // paths ignore them.
            string browser_args = string.Empty;

            if (TargetOptions.ContainsKey("browser_args"))
            {
                browser_args = TargetOptions["browser_args"] as string;
            }

            // Start the new server
            int actualPort = -1;
            // Up to 10 attempts are made: a null process or the GMWebServer.exe start-failure
            // message leads to a retry on a new random port, while any other exception is
            // rethrown.
            Process webServerProcess = null;
            int retries = 0;
            while (retries < 10)
            {
                try
                {
                    webServerProcess = Utils.RunWebServer(_folder, port, allowedIps, _enableDebugProxy, ref actualPort);
                    if (webServerProcess != null)
                    {
                        break;
                    }
                }
                catch (Exception problem)
                {
                    // ignoring
                    if ( problem.Message != "GMWebServer.exe did not start successfully" )
                    {
                        throw problem;
                    }
                }
                finally
                {
                    // The finally block runs after every attempt, including the successful break,
                    // so this null check is what limits the port change and the count to failed
                    // attempts.
                    if (webServerProcess == null)
                    {
                        // The web server didn't start properly. Default gracefully to a random port
                        port = new Random(Process.GetCurrentProcess().Id ^ Environment.TickCount).Next(49152, 65535).ToString();

                        // Retry the web server a few times
                        retries++;
                    }
                }
            }
            if (webServerProcess == null)
            {
                // Now aborting.
                throw new Exception(@"Unable to start GMWebServer.exe after 10 attempts!");
            }

            // A requested port of "0" leaves the choice to the server, and actualPort supplies the
            // real number for the URL; "0" only survives when the first attempt succeeds, since a
            // failure switches to a random port.
            if (port == "0")
                port = actualPort.ToString();

            // The browser comes from the device's browser_path, else Program.Device, else empty,
            // and empty selects the system default browser below.
            string browserToLaunch = TargetOptions.ContainsKey("browser_path") ? TargetOptions["browser_path"] as string : Program.Device != null ? Program.Device : "";
            string browserDisplayName = TargetOptions.ContainsKey("displayname") ? TargetOptions["displayname"] as string : "";

            var url = address + ":" + port + "/" + _path;

            Console.WriteLine("Attempting to open browser - \"{0}\" with URL \"{1}\" ", browserToLaunch, url);
            if (_onPreStartBrowser != null)
            {
                // The callback gets a URL that other machines can reach, with localhost swapped
                // for the local IP; the browser itself still opens the localhost form.
                _onPreStartBrowser(url.Replace("localhost", machine_ip), browserToLaunch, browserDisplayName);
            }
            if (browserToLaunch.StartsWith("selenium:"))
            {
                IWebDriver driver = null;
                try
                {
                    // Substring(9) drops the 9-character "selenium:" prefix, so "selenium:Chrome"
                    // selects "chrome"; an unknown name prints a message and returns with driver
                    // still null for the finally block.
                    string browserName = browserToLaunch.Substring(9).ToLower();
                    switch (browserName)
                    {
                        case "firefox":
                            if (!String.IsNullOrEmpty(browser_args))
                            {
                                FirefoxOptions opts = new FirefoxOptions();
                                opts.AddArgument(browser_args);
                                driver = new FirefoxDriver(opts);
                            }
                            else
                            { 
                            driver = new FirefoxDriver();
                            }
                            break;
                        case "chrome":
                            {
                                ChromeOptions options = new ChromeOptions();
                                string browser_path = BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.chrome_binary_path", "");
                                if ( browser_path != "")
                                {
                                    options.BinaryLocation = browser_path;
                                }
                                // Chrome always gets no-sandbox, plus an optional binary path from
                                // machine settings, and the driver is given a six-minute command
                                // timeout.
                                options.AddArgument("no-sandbox");

                                if (!String.IsNullOrEmpty(browser_args))
                                {
                                    options.AddArgument(browser_args);
                                }

                                driver = new ChromeDriver(ChromeDriverService.CreateDefaultService(), options, System.TimeSpan.FromMinutes(6));
                            }
                            break;
                        case "edge":
                            driver = new EdgeDriver();
                            break;
                        default:
                            Console.WriteLine("Unable to find browser {0}", browserName);
                            return;
                    }

                    driver.Navigate().GoToUrl(url);
                    // The page has to create an element with id yyDebugDiv within Program.Timeout
                    // seconds; if it doesn't, the wait throws and the catch below prints the
                    // exception and returns.
                    var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(Program.Timeout));

                    wait.Until(d => d.FindElements(By.Id("yyDebugDiv")).Count > 0);

                    while (true)
                    {
                        var txts = driver.FindElements(By.Id("yyDebugDiv"));
                        // The script reads and empties the div in one call, so each piece of text
                        // the game writes is printed once, with nothing lost between a read and a
                        // clear. Paragraph tags become line breaks: "<p>a</p><p>b</p>" prints as
                        // "a" and "b" on two lines.
                        string text = (String)((IJavaScriptExecutor)driver).ExecuteScript("var x = document.getElementById('yyDebugDiv').innerHTML; document.getElementById('yyDebugDiv').innerHTML = ''; return x;", txts[0]);
                        text = text.Replace("</p>", "\n").Replace("<p>", "");
                        // trim leading and trailing white space
                        text = text.Trim();
                        if (text.Length > 0)
                        {
                            Console.WriteLine(text);
                        }
                        // check for "game end"
                        if (text.Contains("###game_end###"))
                        {
                            // The end marker from the page stops polling; timing stats are written
                            // and the browser is quit before the loop exits.
                            Program.WriteTimingStats();
                            driver.Quit();
                            break;
                        }
                        // wait a bit before continuing
                        System.Threading.Thread.Sleep(250);
                    }
                    // Returning here skips the final WaitForExit, so with Selenium this method
                    // finishes when the game ends, not when the server stops.
                    return;
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine(ex.ToString());
                    return;
                }
                finally
                {
                    // Dispose runs on every exit from the Selenium branch, including the
                    // unknown-browser return and the return after an exception.
                    driver?.Dispose();
                }
            }
            else
            {
                // On Mac with no arguments, the URL opens in the default browser, or in the named
                // application through osascript when a display name is set; with arguments, open
                // -n starts a new instance of browserToLaunch and passes the URL and arguments
                // after --args.
                if (Program.s_runningOnMac)
                {
                    if (String.IsNullOrEmpty(browser_args))
                    {
                        if (String.IsNullOrEmpty(browserDisplayName))
                        {
                            Command.ExecuteCommandASync("open", "\"" + url + "\"");
                        }
                        else
                        {
                            Command.ExecuteCommandASync("osascript", "-e 'tell application \"" + browserDisplayName + "\" to open location \"" + url + "\"'");
                        }
                    }
                    else
                    {
                        Command.ExecuteCommandASync("open", "-n '" + browserToLaunch + "' --args '" + url + "' " + browser_args);
                    }
                }
                else
                {
                    // Handle non-mac OS system browsers
                    if (string.IsNullOrWhiteSpace(browserToLaunch))
                    {
                        // With no browser given, Linux uses xdg-open and other systems
                        // shell-execute the URL so the registered default browser opens it.
                        if (Program.s_runningOnLinux)
                        {
                            Command.ExecuteCommandASync("xdg-open", url);
                        }
                        else
                        {
                            Process process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, Verb = "open" });
                        }
                    }
                    else
                    {
                        // Handle Microsoft Edge URI prefix
                        if (browserToLaunch.StartsWith("microsoft-edge:"))
                        {
                            // A microsoft-edge: value is a URI scheme prefix, so the URL is
                            // appended to it and the whole string is shell-executed as one URI.
                            Process process = Process.Start(new ProcessStartInfo(browserToLaunch + url) { UseShellExecute = true, Verb = "open" });
                        }
                        else
                        {
                            // Handle possible execute content from browser string
                            string cmdLine = (url + " " + browser_args).Trim();
                            // Any other value is run as a program with the URL and browser
                            // arguments, trimmed so an empty argument string adds no trailing
                            // space.
                            Command.ExecuteCommandASync(browserToLaunch, cmdLine);
                        }
                    }
                }
            }

            // Nothing above waits for the browser; the method blocks on the server process
            // instead, keeping it serving until it exits.
            Console.WriteLine("Igor complete");

            // Wait for the server process to end.
            webServerProcess.WaitForExit();
        }

        /// <summary>
        /// Opens a URL with the same browser selection as StartWebServerAndBrowser but starts no
        /// server; it waits only for a process started through Process.Start here and returns at
        /// once after the other launch commands.
        /// </summary>
        public static void StartBrowser(string url, YYDictionary<string, object> TargetOptions)
        {
            string browserToLaunch = TargetOptions.ContainsKey("browser_path") ? TargetOptions["browser_path"] as string : Program.Device != null ? Program.Device : "";
            string browserDisplayName = TargetOptions.ContainsKey("displayname") ? TargetOptions["displayname"] as string : "";

            string browser_args = string.Empty;

            if (TargetOptions.ContainsKey("browser_args"))
            {
                browser_args = TargetOptions["browser_args"] as string;
            }

            Console.WriteLine("Attempting to open browser - \"{0}\" with URL \"{1}\" ", browserToLaunch, url);

            // Set only by the two Process.Start paths, so the final WaitForExit is skipped for
            // Mac, Linux and named-program launches.
            Process process = null;

            // The Selenium path matches StartWebServerAndBrowser: it polls yyDebugDiv every 250 ms
            // until the end marker appears, then quits the browser.
            if (browserToLaunch.StartsWith("selenium:"))
            {
                IWebDriver driver = null;
                try
                {
                    string browserName = browserToLaunch.Substring(9).ToLower();
                    switch (browserName)
                    {
                        case "firefox":
                            if (!String.IsNullOrEmpty(browser_args))
                            {
                                FirefoxOptions opts = new FirefoxOptions();
                                opts.AddArgument(browser_args);
                                driver = new FirefoxDriver(opts);
                            }
                            else
                            {
                                driver = new FirefoxDriver();
                            }
                            break;
                        case "chrome":
                            {
                                ChromeOptions options = new ChromeOptions();
                                string browser_path = BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.chrome_binary_path", "");
                                if (browser_path != "")
                                {
                                    options.BinaryLocation = browser_path;
                                }
                                options.AddArgument("no-sandbox");

                                if (!String.IsNullOrEmpty(browser_args))
                                {
                                    options.AddArgument(browser_args);
                                }

                                driver = new ChromeDriver(ChromeDriverService.CreateDefaultService(), options, System.TimeSpan.FromMinutes(6));
                            }
                            break;
                        case "edge":
                            driver = new EdgeDriver();
                            break;
                        default:
                            Console.WriteLine("Unable to find browser {0}", browserName);
                            return;
                    }

                    driver.Navigate().GoToUrl(url);
                    var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(Program.Timeout));

                    wait.Until(d => d.FindElements(By.Id("yyDebugDiv")).Count > 0);

                    while (true)
                    {
                        var txts = driver.FindElements(By.Id("yyDebugDiv"));
                        string text = (String)((IJavaScriptExecutor)driver).ExecuteScript("var x = document.getElementById('yyDebugDiv').innerHTML; document.getElementById('yyDebugDiv').innerHTML = ''; return x;", txts[0]);
                        text = text.Replace("</p>", "\n").Replace("<p>", "");
                        // trim leading and trailing white space
                        text = text.Trim();
                        if (text.Length > 0)
                        {
                            Console.WriteLine(text);
                        }
                        // check for "game end"
                        if (text.Contains("###game_end###"))
                        {
                            Program.WriteTimingStats();
                            driver.Quit();
                            break;
                        }
                        // wait a bit before continuing
                        System.Threading.Thread.Sleep(250);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Console.Out.WriteLine(ex.ToString());
                    return;
                }
                finally
                {
                    driver?.Dispose();
                }
            }
            else
            {
                // The launch paths mirror StartWebServerAndBrowser, except that the two
                // Process.Start results are kept for the wait at the end.
                if (Program.s_runningOnMac)
                {
                    if (String.IsNullOrEmpty(browser_args))
                    {
                        if (String.IsNullOrEmpty(browserDisplayName))
                        {
                            Command.ExecuteCommandASync("open", "\"" + url + "\"");
                        }
                        else
                        {
                            Command.ExecuteCommandASync("osascript", "-e 'tell application \"" + browserDisplayName + "\" to open location \"" + url + "\"'");
                        }
                    }
                    else
                    {
                        Command.ExecuteCommandASync("open", "-n '" + browserToLaunch + "' --args '" + url + "' " + browser_args);
                    }
                }
                else
                {
                    // Handle non-mac OS system browsers
                    if (string.IsNullOrWhiteSpace(browserToLaunch))
                    {
                        if (Program.s_runningOnLinux)
                        {
                            Command.ExecuteCommandASync("xdg-open", url);
                        }
                        else
                        {
                            process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true, Verb = "open" });
                        }
                    }
                    else
                    {
                        // Handle Microsoft Edge URI prefix
                        if (browserToLaunch.StartsWith("microsoft-edge:"))
                        {
                            process = Process.Start(new ProcessStartInfo(browserToLaunch + url) { UseShellExecute = true, Verb = "open" });
                        }
                        else
                        {
                            // Handle possible execute content from browser string
                            string cmdLine = (url + " " + browser_args).Trim();
                            Command.ExecuteCommandASync(browserToLaunch, cmdLine);
                        }
                    }
                }
            }

            Console.WriteLine("Igor complete");

            // Wait for the browser process to end.

            process?.WaitForExit();
        }

        // Packaging with other data files
        //-------------------------------------------------------------------------------------
        public void zip()
        {
            // zip and folder only set targetType before packaging; Package reads it to choose
            // between an archive and a copied folder.
            BuildEnv.variables["targetType"] = "zip";
            Package();
        }

        public void folder()
        {
            BuildEnv.variables["targetType"] = "folder";
            Package();
        }

        public override void Package()
        {
            // Package deploys with _exe set to true, so the compile uses the exe build type before
            // the pre-package hook runs.
            Deploy(true);
            PrePackageStep();

            // never package debug information
            if (!Program.IsDebug)
            {
                // Release packages drop the <project_name>.yydebug file from the output folder,
                // e.g. MyGame.yydebug; debug packages keep it.
                File.Delete(Path.Combine(BuildEnv.GetVariable("outputFolder"), BuildEnv.Macros["project_name"] + ".yydebug"));
            }

            // targetType is compared case-insensitively, and any value other than zip is packaged
            // as a folder.
            if (BuildEnv.GetVariable("targetType").ToLower().Equals("zip"))
            {
                // The archive is built in tempFolder rather than inside the outputFolder being
                // zipped, then moved over any existing targetFile.
                string zipFile = Path.Combine(BuildEnv.GetVariable("tempFolder"), "igor_output.zip");
                Utils.MakeZipFile(BuildEnv.GetVariable("outputFolder"), zipFile);

                if (File.Exists(BuildEnv.GetVariable("targetFile")))
                {
                    File.Delete(BuildEnv.GetVariable("targetFile"));
                }
                File.Move(zipFile, BuildEnv.GetVariable("targetFile"));
                Program.Manifest.Add(BuildEnv.GetVariable("targetFile"));
            }
            else
            {
                // Only files directly inside the target folder go into the manifest, because
                // GetFiles isn't recursive; files in subfolders such as the game folder are copied
                // but not listed.
                Utils.CopyDirectory(BuildEnv.GetVariable("outputFolder"), BuildEnv.GetVariable("targetFile"));
                // Add entries to manifest
                DirectoryInfo di = new DirectoryInfo(BuildEnv.GetVariable("targetFile"));
                foreach (FileInfo fi in di.GetFiles())
                {
                    Program.Manifest.Add(fi.FullName);
                }
            }
            PostPackageStep();
        }

        // returns string for specified option chose in IDE
        public static string GetBuildOptions(string active_config)
        {
            // Reads platformConfig directly, so it has to be set before this is called; the option
            // string is built in a fixed order and ends with the base project and the quoted
            // project path.
            YYDictionary<string, object> PlatformOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("platformConfig"));
            
            // e.g. an active_config of Default gives /cfg="Default".
            string cfg = String.Format("/cfg=\"{0}\"", active_config);

            // The target mask for "html5" comes from the shared Targets table and is passed as
            // /tgt.
            string commonOptions = String.Format("/wt /m=html5 /tgt={0}", Targets.TargetMask["html5"]);

            string html5_runner_path = BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.runner_path", "");
            // An empty runner_path setting falls back to the ${html5_runner_path} macro; either
            // form is macro-expanded and its trailing separator trimmed, so the quoted /HTMLRunner
            // value doesn't end in a separator right before the closing quote.
            if( string.IsNullOrEmpty(html5_runner_path) )
            {
                // If we didn't find the entry in the device file, default to use the environment variable
                html5_runner_path = "${html5_runner_path}";
            }

            html5_runner_path = BuildEnv.MacroExpand(html5_runner_path, null).TrimEnd(System.IO.Path.DirectorySeparatorChar);

            // run_after_build is fixed, so /sh=True is always passed.
            string run_after_build = "True";

            string base_project = System.IO.Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "BaseProject", "BaseProject.yyp");
            
            string output_folder = BuildEnv.GetVariable("outputFolder");
            
            // The options.ini path given here is the same file Compile writes into the output
            // folder.
            string buildOptions = Program.CommonBuildOptions + ' ' + commonOptions + " /nodnd " + cfg + " /nocache_html5 " +
                    " /o=\"" + output_folder + 
                    "\" /HTMLRunner=\"" + html5_runner_path + 
                    "\" /sh=" + run_after_build + " /optionsini=\"" + System.IO.Path.Combine(output_folder, "options.ini") + "\" "
                    ;

            // Only the text "true", in any case, turns a machine setting on; an empty or missing
            // setting counts as false. Every setting below uses the same test.
            bool obfuscate = "true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.obfuscate", "").ToLower();
            
            if (obfuscate)
            {
                buildOptions += "/obob=True ";
            } 
            else 
            {
                // See if we can actually skip this step if the custom index file doesn't include libraries
                bool html5_CanSkipObfuscationStep = false;

                // When that setting is off, a custom index page that exists in datafiles (the same
                // test Deploy uses) still sets /obob=True and adds the combine flag; otherwise
                // /obob=False is passed.
                string index_file_name = (PlatformOptions.ContainsKey("option_html5_index") ? PlatformOptions["option_html5_index"] as string : "use_default");
                if (!String.IsNullOrEmpty(index_file_name) && ("use_default" != index_file_name))
                {
                    string src_path = Path.Combine(Path.Combine(BuildEnv.GetVariable("projectDir"), "datafiles"), index_file_name);

                    if (File.Exists(src_path))
                    {
                        html5_CanSkipObfuscationStep = true;
                    }
                }
                if (html5_CanSkipObfuscationStep)
                {
                    buildOptions += "/obob=True /obfuscateCombine ";
                }
                else
                {
                    buildOptions += "/obob=False ";
                }
            }

            if("true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.pretty_print", "").ToLower())
            {
                buildOptions += " /obpp=True ";
            }
            else
            {
                buildOptions += " /obpp=False ";
            }
            
            if ("true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.remove_unused_ff", "").ToLower())
            {
                buildOptions += " /obru=True ";
            }
            else
            {
                buildOptions += " /obru=False ";
            }
            
            if ("true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.debug_rename", "").ToLower())
            {
                buildOptions += " /obdn=True ";
            }
            else
            {
                buildOptions += " /obdn=False ";
            }
            
            if ("true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.confitional_compilation", "").ToLower())
            {
                buildOptions += " /obcc=True ";
            }
            else
            {
                buildOptions += " /obcc=False ";
            }

            if ("true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.keep_jsdoc", "").ToLower())
            {
                buildOptions += " /objsd=True ";
            }
            else
            {
                buildOptions += " /objsd=False ";
            }

            if ( "true" == BuildEnv.GetPlatformSetting("machine.Platform Settings.HTML5.verbose", "").ToLower() )
            {
                buildOptions += " /v";
            } 

            // always enable new closure minify mode            
            buildOptions += " /cvm ";

            // The extra flag is added when the runner path macro names a file called
            // scripts.html5.zip, or when the setting read above is on.
            if ("scripts.html5.zip" == Path.GetFileName(BuildEnv.Macros["html5_runner_path"] as string) | obfuscate)
            {
                buildOptions += " /obfuscate ";
            }

            // e.g. with project path /games/Demo.yyp, the string ends with
            // /baseproject="<runtime>/BaseProject/BaseProject.yyp" "/games/Demo.yyp".
            buildOptions = buildOptions + "/baseproject=\"" + base_project + "\" \"" + BuildEnv.GetVariable("projectPath") + '"';
            return buildOptions;
        }

        public override bool RequiresLocalSettings()
        {
            // Since we won't know the IP until the node application has initialised itself, it can't be part of the build
            // Therefore, we don't need to include local settings in the build
            return false;
        }

        #region Private Data
        /// <summary>
        /// Computed when the builder is constructed, so runtimeLocation has to be set by then;
        /// Deploy copies the runtime index.html from this folder.
        /// </summary>
        private string HTML5RuntimeLocation = System.IO.Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "html5");
        #endregion

    }
}
