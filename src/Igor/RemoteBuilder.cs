/*
 * Runs a build on a remote worker and copies its output back, or sends a cancel request. DoCommand
 * posts a multipart build request, and the JSON reply may ask for the project and runtime folders
 * to be pushed with FolderSync.exe under a build id. It then reads progress over a WebSocket keyed
 * by that id, fetches the output manifest, waits for the worker to go idle, downloads each listed
 * file, and asks the worker to clear the build. One HttpClient, the worker address and the build
 * id are shared across these steps, and the steps must run in this order. IsInsideFolder keeps
 * downloaded paths inside the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;

namespace Igor
{
    class RemoteBuilder : BaseTargetBuilder
    {
        /// <summary>
        /// Resolves both arguments to absolute paths and checks the prefix without regard to case.
        /// A trailing separator is added to the base first, so "out2/a" is not counted as inside
        /// "out". A path such as "out/../x" resolves outside "out" and returns false. An empty or
        /// null folder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        public void DoCommand(string command)
        {
            string url = Program.string_8;
            // The comparison ignores case. A cancel sends one form with a button name and version
            // "1", prints the reply, and returns without any of the build steps below.
            if (command.ToLower() == "cancel") {
                using (var client = new HttpClient()) {
                    var formContent = new MultipartFormDataContent();
                    YYDictionary<string, string> dictionary = new YYDictionary<string, string>{
                        {
                            "button_name",
                            "Cancel"
                        },
                        {
                            "version",
                            "1"
                        }
                    };
                    formContent.Add(new FormUrlEncodedContent(dictionary));
                    try {
                        Console.WriteLine(client.PostAsync(string.Format("http://{0}", url), formContent).Result.Content.ReadAsStringAsync().Result);
                    } catch (Exception ex) {
                        Console.WriteLine("Error connecting to remote worker:");
                        Console.WriteLine(ex.ToString());
                        Console.WriteLine("");
                        Console.WriteLine("Please check the remote worker is running and try again.");
                        Console.WriteLine("");
                        // On a connection failure the error is printed and -1 is passed to
                        // Program.Exit.
                        Program.Exit(-1);
                    }
                }
                return;
            }
            using (HttpClient client = new HttpClient())
            {

                // The parts are added without names, so the worker can tell them apart only by
                // their order. Adding, removing or reordering a part changes what the worker
                // reads.
                MultipartFormDataContent formContent = new MultipartFormDataContent();
                YYDictionary<string, string> dictionary = new YYDictionary<string, string>
                {
                    {
                        "type",
                        "IDERequestBuild"
                    },
                    {
                        "version",
                        "4"
                    }
                };
                formContent.Add(new FormUrlEncodedContent(dictionary));
                // The remote license text is sent as its UTF-8 bytes in a stream part.
                var memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(BuildEnv.RemoteLicenseFile));
                formContent.Add(new StreamContent(memoryStream));
                // Only the second dot-separated segment is sent. A value with no dot makes this
                // index throw before anything is posted.
                formContent.Add(new StringContent(Program.string_3.Split('.')[1]));
                formContent.Add(new StringContent(BuildEnv.Macros["project_name"] as string));
                formContent.Add(new StringContent(command));
                formContent.Add(new StringContent(Program.string_0));
                formContent.Add(new StringContent(Program.string_1));
                // Sends the debugger port only when Program.IsDebug is set and the key exists;
                // otherwise it sends an empty part, so the part count stays the same.
                string debuggerPort = (Program.IsDebug && BuildEnv.HasVariable("debuggerPort")) ? BuildEnv.GetVariable("debuggerPort") : string.Empty;
                formContent.Add(new StringContent(debuggerPort));
                // The serialized target options are an optional last part. The request carries
                // them only when the variable exists.
                if (BuildEnv.HasVariable("targetOptions"))
                {
                    YYDictionary<string, object> targetOptions = BuildEnv.GetJsonOptions(BuildEnv.GetVariable("targetOptions"));
                    System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    formContent.Add(new StringContent(javaScriptSerializer.Serialize(targetOptions)));
                }
                var responseText = "";
                try
                {
                    // The request blocks on .Result. The body is printed before the status is
                    // checked, so an error body also shows once.
                    var result = client.PostAsync(string.Format("http://{0}", url), formContent).Result;
                    responseText = result.Content.ReadAsStringAsync().Result;
                    Console.WriteLine(responseText);
                    // A non-OK status ends the command here. No sync, progress or download is
                    // attempted.
                    if (result.StatusCode != HttpStatusCode.OK)
                    {
                        Console.Out.WriteLine("Error '" + result.StatusCode.ToString() + "' occurred on remote worker: " + responseText);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error connecting to remote worker:");
                    Console.WriteLine(ex.ToString());
                    Console.WriteLine("");
                    Console.WriteLine("Please check the remote worker is running and try again.");
                    Console.WriteLine("");
                    Program.Exit(-1);
                }

                YYDictionary<string, object> response = null;


                // A reply that isn't a JSON object, or can't be parsed, leaves response null. No
                // action is taken and build_id stays 0.
                try
                {
                    response = new JsonParser(responseText).Decode() as YYDictionary<string, object>;
                }
                catch (Exception)
                {
                }


                // The id stays 0 unless the worker asks for a FolderSync. The WebSocket and all
                // output URLs then use /0.
                ulong build_id = 0;
                if (response != null && response.ContainsKey("action"))
                {
                    string key = response["action"] as string;
                    if (key == "FolderSync")
                    {
                        // The worker sends the id as a string, which is parsed into an unsigned
                        // 64-bit value. The project folder is sent under this id and the runtime
                        // under the next one. An id of 41 sends the project as 41 and the runtime
                        // as 42.
                        build_id = ulong.Parse(response["build_id"] as string);
                        int exitCode = Command.ExecuteCommandSync(
                            Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "FolderSync.exe"),
                            string.Format("send {0} \"{2}\" \"{1}\"", url.Split(':')[0], BuildEnv.GetVariable("projectDir"), build_id),
                            true, "", null, false, "", false);
                        if (exitCode != 0)
                        {
                            // This exception is not caught in DoCommand and goes to the caller.
                            // Sending the runtime also stops if the project send fails.
                            throw new Exception("Error sending project to worker");
                        }
                        exitCode = Command.ExecuteCommandSync(
                            Path.Combine(BuildEnv.GetVariable("runtimeLocation"), "bin", "FolderSync.exe"),
                            string.Format("send {0} \"{2}\" \"{1}\"", url.Split(':')[0], BuildEnv.GetVariable("runtimeLocation"), build_id + 1ul),
                            true, "", null, false, "", false);
                        if (exitCode != 0)
                        {
                            throw new Exception("Error sending runtime to worker");
                        }
                    }
                    else if (key == "Error")
                    {
                        Console.Out.WriteLine("Error occurred on remote worker:");
                        // Prints the worker's message, or "No message." if it has none, and ends
                        // the command without downloading anything.
                        string message = response.ContainsKey("message") ? (response["message"] as string) : "No message.";
                        Console.Out.WriteLine(message);
                        return;
                    }
                }

                // The using declaration disposes the socket at the end of the HttpClient block,
                // after the download and clear steps.
                using var ws = new ClientWebSocket();
                string uri = string.Format("ws://{0}/{1}", url, build_id);
                ws.ConnectAsync(new Uri(uri), CancellationToken.None).Wait();

                // The close status is checked once right after connecting. It is then recomputed
                // from each receive result in the loop.
                bool receivedCloseStatus = ws.CloseStatus != WebSocketCloseStatus.Empty && ws.CloseStatus != null;
                bool connectionClosed = false;
                bool doneReading = false;
                List<byte> messageBuffer = new List<byte>();
                try
                {
                    while (!doneReading)
                    {
                        // Each receive reads into a new 64-byte buffer. Longer messages come in
                        // several chunks, which are gathered in messageBuffer until EndOfMessage.
                        ArraySegment<byte> receiveBytes = new ArraySegment<byte>(new byte[64]);
                        WebSocketReceiveResult result;
                        try
                        {
                            result = ws.ReceiveAsync(receiveBytes, CancellationToken.None).Result;
                        }
                        catch (Exception)
                        {
                            // A failed receive ends the loop. The continue goes back to the while
                            // test, which now exits.
                            doneReading = true;
                            continue;
                        }
                        receivedCloseStatus = result.CloseStatus != WebSocketCloseStatus.Empty && result.CloseStatus != null;
                        if (result.MessageType == WebSocketMessageType.Close)
                            doneReading = true;
                        // Data is buffered only from frames that carry no close status. A close
                        // frame ends reading but adds nothing to the buffer.
                        if (!receivedCloseStatus)
                        {

                            for (int i = 0; i < result.Count; i++)
                                messageBuffer.Add(receiveBytes.Array[i]);

                            if (!result.EndOfMessage)
                            {
                                continue;
                            }

                            // The whole message is decoded as UTF-8 and parsed as JSON. Only a
                            // non-blank "progress" value is printed, and other keys are ignored.
                            string msgText = System.Text.Encoding.UTF8.GetString(messageBuffer.ToArray(), 0, messageBuffer.Count);
                            try
                            {
                                var recv = new JsonParser(msgText).Decode() as YYDictionary<string, object>;
                                if (recv.ContainsKey("progress") && !string.IsNullOrWhiteSpace(recv["progress"] as string)) Console.WriteLine(recv["progress"]);
                            }
                            catch (Exception)
                            {
                                // Invalid JSON, or a value that isn't an object (the cast gives
                                // null and ContainsKey throws), is handled like a close status. It
                                // leads to the close below.
                                receivedCloseStatus = true;
                            }

                            messageBuffer.Clear();
                        }

                        // The client sends its close frame at most once, marked
                        // InternalServerError. connectionClosed stops a repeat, and reading goes
                        // on until the worker's close frame or a receive error.
                        if (receivedCloseStatus && !connectionClosed)
                        {
                            try
                            {
                                ws.CloseOutputAsync(WebSocketCloseStatus.InternalServerError, "error", CancellationToken.None).Wait();
                                connectionClosed = true;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.ToString());
                                doneReading = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other failure in the loop is printed and the command goes on to fetch
                    // the manifest.
                    Console.WriteLine("help {0}", e.ToString());
                }

                var resultMessage = client.GetAsync(string.Format("http://{0}/output/{1}/manifest", url, build_id)).Result;
                int manifestTries = 0;
                // Retries until the manifest is served as text/plain, with at most 10 more
                // requests. The waits are 0, 1, 2 … 9 seconds, 45 seconds in all. After that the
                // last response is used as it is.
                while (resultMessage.Content.Headers.ContentType.MediaType != "text/plain")
                {
                    if (manifestTries >= 10)
                        break;
                    resultMessage = client.GetAsync(string.Format("http://{0}/output/{1}/manifest", url, build_id)).Result;
                    Thread.Sleep(manifestTries * 1000);
                    manifestTries += 1;
                }
                StringReader reader = new StringReader(resultMessage.Content.ReadAsStringAsync().Result);
                List<string> results = new List<string>();
                string line;
                // Each line of the manifest names one output file to download.
                while ((line = reader.ReadLine()) != null)
                    results.Add(line);

                Console.Out.WriteLine("Getting Output: " + string.Format("http://{0}/output/{1}/manifest", url, build_id));

                var filename = BuildEnv.GetVariable("targetFile");

                // Any old output file is removed first. A directory at this path is left in place.
                if (File.Exists(filename))
                    File.Delete(filename);

                if (results.Count > 0)
                {
                    Console.WriteLine("Waiting for idle:");
                    bool finished = false;
                    // Polls about once a second until the body parses as true. A failed request or
                    // a body that isn't a boolean also stops the wait, so the download goes ahead.
                    while (!finished)
                    {
                        try
                        {
                            var idle = client.GetAsync(string.Format("http://{0}/output/{1}/idle", url, build_id)).Result;
                            finished = bool.Parse(idle.Content.ReadAsStringAsync().Result);
                            Console.WriteLine(".");
                            Thread.Sleep(1000);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Waiting for idle failed'" + e.Message + "'");
                            finished = true;
                        }

                    }

                    Console.WriteLine("--- targetFile={0}", filename);
                    Console.WriteLine("{0} files:", results.Count);
                    foreach (var res in results) Console.WriteLine("   {0}", res);

                    // With more than one file, targetFile is used as a folder. Each entry loses
                    // its first path segment, so "abc/data/x.bin" is saved as
                    // targetFile/data/x.bin.
                    if (results.Count > 1)
                    {
                        Utils.ForceDirectories(filename);

                        foreach (var res in results)
                        {
                            var n = client.GetAsync(string.Format("http://{0}/output/{1}/{2}", url, build_id, res)).Result;
                            var zip = n.Content.ReadAsByteArrayAsync().Result;

                            string newname = res;
                            int index = res.IndexOf("/");
                            if (index != -1) newname = res.Substring(index + 1);

                            string path = Path.Combine(filename, newname);
                            // An entry that would resolve outside targetFile, such as
                            // "abc/../../x", is reported and skipped, not written.
                            if (!IsInsideFolder(filename, path))
                            {
                                Console.WriteLine("- skipping " + res + " : outside of " + filename);
                                continue;
                            }
                            Console.WriteLine("- " + path + " : " + zip.Length);
                            Utils.ForceDirectories(Path.GetDirectoryName(path));
                            File.WriteAllBytes(path, zip);
                        }
                    }
                    else
                    {
                        // A single output file is saved straight to targetFile, with no segment
                        // stripped. Its parent folders are created first.
                        var res = results[0];
                        var n = client.GetAsync(string.Format("http://{0}/output/{1}/{2}", url, build_id, res)).Result;
                        var zip = n.Content.ReadAsByteArrayAsync().Result;
                        Console.Out.WriteLine("- " + filename + " : " + zip.Length);
                        Utils.ForceDirectories(Path.GetDirectoryName(filename));
                        File.WriteAllBytes(filename, zip);
                    }
                }

                // Asks the worker to clear the build's output and retries with the same 10-try,
                // growing-delay rule as the manifest. The result is not checked any further.
                var resultClear = client.GetAsync(string.Format("http://{0}/output/{1}/clear", url, build_id)).Result;
                int clearTries = 0;
                while (resultClear.Content.Headers.ContentType.MediaType != "text/plain")
                {
                    if (clearTries >= 10)
                        break;
                    resultClear = client.GetAsync(string.Format("http://{0}/output/{1}/clear", url, build_id)).Result;
                    Thread.Sleep(clearTries * 1000);
                    clearTries += 1;
                }
            }

        }
    }
}
