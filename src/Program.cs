/*
 * Interactive console installer that sets up, updates or removes a Node.js-based agent in the
 * user's roaming AppData folder. Main reads a menu choice and hands off to InstallAgent or
 * UninstallAgent, both of which work on the shared targetDir path. Installing checks for node on
 * the PATH and can download and silently run the Node.js MSI. It then asks for a PIN, server URL
 * and token, copies the embedded resources into targetDir, writes the answers into a generated
 * agent.config.ps1 and runs install-autostart.ps1. Uninstalling runs uninstall-autostart.ps1,
 * stops the process listed in agent.pid and deletes the folder. Scripts run through
 * RunPowerShellScript, and ScriptFailed recognizes its failure texts by their prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace SelmeNex
{
    class Program
    {
        /// <summary>
        /// Per-user roaming AppData folder shared by every step: extraction target, config
        /// location, script working directory and the folder uninstall deletes recursively.
        /// </summary>
        private static string targetDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrinoTiaAgent");

        /// <summary>
        /// Dispatches on the trimmed menu answer, so "1 " counts as "1". Anything other than
        /// exactly "1" or "2", including "3", empty input or letters, just prints the exit message.
        /// Every path ends by waiting for a key so the console stays open.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Title = "Instalador de BrinoTia Companion Agent";
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("==================================================");
            Console.WriteLine("          BRINOTIA COMPANION AGENT SETUP");
            Console.WriteLine("==================================================");
            Console.ResetColor();
            
            Console.WriteLine("Selecciona una opcion:");
            Console.WriteLine("1) Instalar o actualizar el Agente");
            Console.WriteLine("2) Desinstalar el Agente");
            Console.WriteLine("3) Salir");
            Console.Write("\nOpcion (1-3): ");
            
            string option = ReadTrimmedLine();
            
            if (option == "2")
            {
                UninstallAgent();
            }
            else if (option == "1")
            {
                InstallAgent();
            }
            else
            {
                Console.WriteLine("Saliendo...");
            }
            
            Console.WriteLine("\nPresione cualquier tecla para salir.");
            Console.ReadKey();
        }

        /// <summary>
        /// Console.ReadLine returns null once input has ended, so null is mapped to an empty string
        /// and callers can compare or test emptiness without a null check.
        /// </summary>
        static string ReadTrimmedLine()
        {
            string input = Console.ReadLine();
            return input == null ? "" : input.Trim();
        }

        /// <summary>
        /// Order matters here: the uninstall script runs first while its files still exist, then
        /// any leftover agent process is ended, and only then is the folder removed.
        /// </summary>
        static void UninstallAgent()
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("\nIniciando desinstalacion...");
            Console.ResetColor();
            
            if (Directory.Exists(targetDir))
            {
                string uninstallScript = Path.Combine(targetDir, "uninstall-autostart.ps1");
                // Starts empty so that, when no uninstall script exists, ScriptFailed sees "" and
                // the uninstall is reported as a success once the folder is gone.
                string uninstallOutput = "";
                if (File.Exists(uninstallScript))
                {
                    Console.WriteLine("Removiendo tareas programadas y accesos directos...");
                    uninstallOutput = RunPowerShellScript(uninstallScript);
                }

                // Finalizar procesos
                KillCompanionProcesses();

                try
                {
                    Console.WriteLine("Eliminando archivos de instalacion en AppData...");
                    // Recursive delete of the whole install folder, including the generated config
                    // and agent.pid. If this throws, the catch prints only the deletion warning
                    // and any script failure text is never shown.
                    Directory.Delete(targetDir, true);
                    // Checked after deletion, so the folder is removed even when the script
                    // failed. The warning replaces the success message rather than stopping the
                    // cleanup.
                    if (ScriptFailed(uninstallOutput))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("Advertencia: Las tareas programadas pueden seguir registradas: " + uninstallOutput);
                        Console.ResetColor();
                        return;
                    }
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Desinstalacion completa con exito.");
                    Console.ResetColor();
                }
                catch (Exception ex)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Advertencia: No se pudieron eliminar algunos archivos del directorio: " + ex.Message);
                    Console.ResetColor();
                }
            }
            else
            {
                Console.WriteLine("No se encontro ninguna instalacion activa en " + targetDir);
            }
        }

        static void KillCompanionProcesses()
        {
            try
            {
                // Ends only the agent named in agent.pid, which the uninstall script removes once it
                // has stopped it; a missing pid file or a failure to launch taskkill is swallowed
                // so uninstall continues, and the exit code is ignored.
                int agentPid = int.Parse(File.ReadAllText(Path.Combine(targetDir, "agent.pid")).Trim());
                ProcessStartInfo psi = new ProcessStartInfo("taskkill", "/f /pid " + agentPid);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                using (Process p = Process.Start(psi))
                {
                    // Waiting for taskkill to finish means the agent is already gone before
                    // UninstallAgent goes on to delete the folder.
                    p.WaitForExit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Each stage returns early on failure, so later stages never run on a partial setup. A
        /// Node.js problem stops before any prompt, an extraction error stops before the config is
        /// written, and a failed autostart script suppresses the success banner. Rerunning over an
        /// existing install overwrites the extracted files and the config in place.
        /// </summary>
        static void InstallAgent()
        {
            Console.WriteLine("\nValidando requisitos del sistema...");
            
            // 1. Verificar Node.js
            if (!CheckNodeInstalled())
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Node.js no esta instalado o no se encuentra en el PATH.");
                Console.ResetColor();
                
                Console.Write("¿Deseas descargar e instalar Node.js LTS (v20) automaticamente? (S/N): ");
                string response = ReadTrimmedLine().ToUpper();
                // After ToUpper the accepted answers are "S" and "SI", in any letter case. Any
                // other reply, including an empty line, aborts the install.
                if (response == "S" || response == "SI")
                {
                    if (!DownloadAndInstallNode())
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("No se pudo instalar Node.js de forma automatica. Por favor instalalo manualmente desde https://nodejs.org/ e intentalo de nuevo.");
                        Console.ResetColor();
                        return;
                    }
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("La instalacion requiere Node.js para funcionar.");
                    Console.ResetColor();
                    return;
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("Node.js detectado correctamente.");
                Console.ResetColor();
            }

            // 2. Recoger variables del agente
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n--- CONFIGURACION DEL AGENTE ---");
            Console.ResetColor();
            
            string pin = "";
            // Repeats until a non-empty, trimmed PIN is entered. A PIN made only of spaces trims
            // to "" and is asked for again.
            while (string.IsNullOrEmpty(pin))
            {
                Console.Write("Introduce el PIN del Monitor (Obligatorio): ");
                pin = ReadTrimmedLine();
                if (string.IsNullOrEmpty(pin))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("El PIN no puede estar vacio.");
                    Console.ResetColor();
                }
            }

            Console.Write("Introduce la URL del Servidor (Opcional, default: https://brinotia.example): ");
            string serverUrl = ReadTrimmedLine();
            // An empty answer falls back to the built-in default server. The token has no fallback
            // and may stay empty, which is written as an empty quoted string.
            if (string.IsNullOrEmpty(serverUrl))
            {
                serverUrl = "https://brinotia.example";
            }

            Console.Write("Introduce el Token de Emparejamiento (Opcional): ");
            string token = ReadTrimmedLine();

            // 3. Extraer archivos de los recursos embebidos
            Console.WriteLine("\nExtrayendo archivos de la aplicacion...");
            try
            {
                // An existing folder is kept, so files that are not in the list below survive an
                // update.
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // Extraer todos los archivos embebidos
                string[] fileNames = {
                    "companion.mjs",
                    "run-agent.ps1",
                    "start-agent.ps1",
                    "start-hotkeys.ps1",
                    "hotkeys.ps1",
                    "watchdog.ps1",
                    "watchdog-loop.ps1",
                    "startup-bootstrap.ps1",
                    "install-autostart.ps1",
                    "uninstall-autostart.ps1",
                    "status.ps1"
                };

                // Each name is used both as the manifest resource name and as the output file
                // name. The first resource that cannot be found throws, and the catch aborts the
                // whole install.
                foreach (string fName in fileNames)
                {
                    string outPath = Path.Combine(targetDir, fName);
                    Console.WriteLine(" -> " + fName);
                    ExtractResource(fName, outPath);
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error al extraer archivos: " + ex.Message);
                Console.ResetColor();
                return;
            }

            // 4. Generar agent.config.ps1 con la configuracion del usuario
            Console.WriteLine("Escribiendo configuracion...");
            try
            {
                string configPath = Path.Combine(targetDir, "agent.config.ps1");
                // Passing false truncates any previous config, so an update fully replaces the
                // earlier settings. Encoding.UTF8 writes a byte-order mark, which lets PowerShell
                // read non-ASCII characters in the PIN or URL correctly.
                using (StreamWriter writer = new StreamWriter(configPath, false, System.Text.Encoding.UTF8))
                {
                    // Only the first three assignments come from user input, and each goes through
                    // QuoteForPowerShell. The remaining lines are fixed values written verbatim.
                    writer.WriteLine("$ServerBaseUrl = " + QuoteForPowerShell(serverUrl));
                    writer.WriteLine("$MonitorPin = " + QuoteForPowerShell(pin));
                    writer.WriteLine("$MonitorToken = " + QuoteForPowerShell(token));
                    writer.WriteLine("$PlayerUrl = \"\"");
                    writer.WriteLine("$ForceSecondary = $false");
                    writer.WriteLine("$SecondaryX = 1920");
                    writer.WriteLine("$SecondaryY = 0");
                    writer.WriteLine("$NodeExe = \"node\"");
                    writer.WriteLine("$BrowserExe = \"msedge\"");
                    writer.WriteLine("$PollMs = 4000");
                    writer.WriteLine("$HeartbeatMs = 15000");
                    writer.WriteLine("$AgentName = \"windows-companion-v1\"");
                    writer.WriteLine("$HotkeysEnabled = $true");
                    writer.WriteLine("$HotkeyModifiers = \"Control,Alt\"");
                    writer.WriteLine("$HotkeyCloneKey = \"C\"");
                    writer.WriteLine("$HotkeyResumeKey = \"R\"");
                    writer.WriteLine("$HotkeyTranslatorKey = \"T\"");
                    writer.WriteLine("$TranslatorUrl = \"\"");
                    writer.WriteLine("$TranslatorTtlSec = 900");
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error al guardar archivo de configuracion: " + ex.Message);
                Console.ResetColor();
                return;
            }

            // 5. Ejecutar instalador de tareas de Windows
            Console.WriteLine("Registrando tareas de autoarranque y watchdog...");
            string autoInstallPath = Path.Combine(targetDir, "install-autostart.ps1");
            // The script's standard output is echoed in full. Failure is detected only by the text
            // prefixes that ScriptFailed checks, not by an exit code returned here.
            string output = RunPowerShellScript(autoInstallPath);
            Console.WriteLine(output);
            if (ScriptFailed(output))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("No se pudo registrar el autoarranque del agente.");
                Console.ResetColor();
                return;
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("\n==================================================");
            Console.WriteLine("¡INSTALACION COMPLETADA CON EXITO!");
            Console.WriteLine("El agente BrinoTia se encuentra activo y configurado.");
            Console.WriteLine("Ruta de instalacion: " + targetDir);
            Console.WriteLine("==================================================");
            Console.ResetColor();
        }

        /// <summary>
        /// Builds a single-quoted PowerShell literal, in which $ and backticks are not expanded,
        /// and doubles any embedded quote. For example, ab'c becomes 'ab''c', and null or empty
        /// becomes ''.
        /// </summary>
        static string QuoteForPowerShell(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Runs "node -v" and treats exit code 0 as installed. If node is not on the PATH,
        /// Process.Start throws and the catch returns false. Output is redirected only so that
        /// nothing appears in the console.
        /// </summary>
        static bool CheckNodeInstalled()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("node", "-v");
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only if the download succeeds and msiexec exits with 0 or 3010. A download
        /// error returns false before msiexec is started, and the caller then tells the user to
        /// install Node.js manually.
        /// </summary>
        static bool DownloadAndInstallNode()
        {
            // Bajar instalador de Node.js
            string downloadUrl = "https://nodejs.org/dist/v20.11.1/node-v20.11.1-x64.msi";
            string msiPath = Path.Combine(Path.GetTempPath(), "node-v20.11.1-x64.msi");

            Console.WriteLine("Descargando instalador de Node.js v20...");
            try
            {
                // Sets the protocol for the whole process, so the HTTPS download negotiates TLS
                // 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        // The leading \r rewrites the same console line on each update. Sizes use
                        // integer division, so 31,457,280 bytes shows as 30MB, and a total
                        // reported as -1 shows as 0MB.
                        Console.Write($"\rDescargando: {e.ProgressPercentage}% ({e.BytesReceived / 1024 / 1024}MB / {e.TotalBytesToReceive / 1024 / 1024}MB)");
                    };
                    // Wait blocks until the file is written, and any download error surfaces as an
                    // exception caught below.
                    client.DownloadFileTaskAsync(new Uri(downloadUrl), msiPath).Wait();
                }
                Console.WriteLine("\nDescarga finalizada.");
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\nError al descargar Node.js: " + ex.Message);
                Console.ResetColor();
                return false;
            }

            // Ejecutar instalador silencioso
            Console.WriteLine("Ejecutando instalacion silenciosa de Node.js... (Esto puede tomar un minuto)");
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", $"/i \"{msiPath}\" /qn /norestart");
                // Shell execute lets msiexec request elevation through UAC; a cancelled or failed
                // install exits nonzero, while 3010 means installed with a restart pending.
                psi.UseShellExecute = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    // Pauses three seconds after msiexec has exited and before its exit code is
                    // checked.
                    System.Threading.Thread.Sleep(3000);
                    return p.ExitCode == 0 || p.ExitCode == 3010;
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error al ejecutar el instalador de Node.js: " + ex.Message);
                Console.ResetColor();
                return false;
            }
            finally
            {
                // Runs on both the success and error paths of the install step. A failed delete is
                // ignored, so it never changes the return value.
                try { File.Delete(msiPath); } catch { }
            }
        }

        /// <summary>
        /// Copies one embedded resource byte for byte. FileMode.Create truncates an existing file,
        /// which is what allows updates. A missing resource throws, and the caller reports that as
        /// an extraction error.
        /// </summary>
        static void ExtractResource(string resourceName, string outputPath)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new Exception("Resource not found: " + resourceName);

                using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(fs);
                }
            }
        }

        /// <summary>
        /// Runs the script with no profile and with the execution policy bypassed, inside
        /// targetDir. It never throws: it returns stdout on exit code 0 and otherwise one of two
        /// failure strings. For example, exit code 1 yields "Error (1): " followed by stderr, a
        /// newline and stdout.
        /// </summary>
        static string RunPowerShellScript(string scriptPath)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe");
                psi.Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{scriptPath}\"";
                psi.WorkingDirectory = targetDir;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process p = Process.Start(psi))
                {
                    // Stderr is drained asynchronously while stdout is read to the end. This keeps
                    // the child from blocking on a full pipe, which could happen if both streams
                    // were read one after the other or if the code waited for exit first.
                    Task<string> stdErrTask = p.StandardError.ReadToEndAsync();
                    string stdOut = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    string stdErr = stdErrTask.Result;
                    if (p.ExitCode != 0)
                    {
                        // A nonzero exit code is reported as text, not thrown; the callers print it
                        // and show no success banner.
                        return $"Error ({p.ExitCode}): " + stdErr + "\n" + stdOut;
                    }
                    return stdOut;
                }
            }
            catch (Exception ex)
            {
                return "Excepcion al ejecutar PowerShell: " + ex.Message;
            }
        }

        /// <summary>
        /// An empty output, as when no uninstall script ran, is not a failure. The check is
        /// case-sensitive and looks only at the start of the text.
        /// </summary>
        static bool ScriptFailed(string output)
        {
            // True for the two failure texts that RunPowerShellScript returns.
            return output.StartsWith("Error (") || output.StartsWith("Excepcion al ejecutar PowerShell: ");
        }
    }
}
