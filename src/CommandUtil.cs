using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

// helper classes for running external processes
public class CommandUtil
{
    /// <summary>
    /// Checked only after each stdout line arrives, so a process that writes nothing is never timed
    /// out.
    /// </summary>
    public static int commandExecTimeoutInSec = 120;

    // keeps track of all current processing allowing for App cleanup; locked, as ExecAsync runs
    // commands on pool threads
    static HashSet<Process> processes = new HashSet<Process>(); 

    // necessitated by ProcessExitHandler, since the MonoBehaviour OnDestroy() event
    // doesn't get called consistently in editor mode
    [ExecuteInEditMode]
    public class ProcessExitHandler : MonoBehaviour
    {
        void OnDestroy()
        {
            KillAllProcesses();
        }

        void OnApplicationQuit()
        {
            KillAllProcesses();
        }
    }
    
    // kills all current processes
    static void KillAllProcesses()
    {
        // A process that has already exited is only closed, as Kill would throw for it.
        lock (processes)
        {
            foreach (var p in processes)
            {
                if (p != null && !p.HasExited)
                    p.Kill();
                p?.Close();
            }
            processes.Clear();
        }
    }

    // automatically called by Unity to enable cleanup
    [RuntimeInitializeOnLoadMethod]
    static void InitExitHandler()
    {
        // A persistent GameObject whose destroy and quit callbacks kill any adb processes still
        // running.
        var go = new GameObject("ProcessExitHandler");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<ProcessExitHandler>();
    }

    /// <summary>
    /// Create an executable and execute it with the supplied command string.
    /// </summary>
    /// <param name="command">the quoted path to the executable followed by its arguments, such as
    /// "\"C:\path\running_palette.exe\" arg1 arg2".</param>
    /// <returns>a list of lines written to stdout by the process; on a timeout the last line is "Timeout error".</returns>
    public static List<string> Exec(string command)
    {
        // ensure we don't have any weird extra bits of junk on the start of the command
        // or trailing at the end, which would prevent us from finding the executable
        if (string.IsNullOrWhiteSpace(command))
        {
            return new List<string>();
        }

        command = command.TrimStart(' ').TrimEnd(' ');
        // The exe is the quoted path at the start, up to and including the second quote, or else
        // the first word. The quotes are taken off when starting it, as .NET keeps them in the name.
        string exe = command.StartsWith("\"") ? command.Substring(0, command.IndexOf("\"", 1) + 1) : command.Split(' ')[0];
        // Replace removes every occurrence of the exe followed by a space, not only the leading
        // one.
        string commandWithoutExe = command.Replace(exe + " ", string.Empty);
        // If nothing was split off, or at most one character remains, the whole string is run as
        // the executable.
        if (commandWithoutExe.Length > 1 && command != commandWithoutExe)
        {
            return ExecWithArgs(exe.Trim('"'), commandWithoutExe);
        }
        else
        {
            return ExecWithArgs(command.Trim('"'));
        }
    }

    /// <summary>
    /// Runs the blocking Exec on a thread-pool thread; the caller's continuation resumes on its
    /// captured context.
    /// </summary>
    public static async Task<List<string>> ExecAsync(string command)
    {
        List<string> output = new List<string>();
        await Task.Run(() =>
        {
            output = Exec(command);
        });

        return output;
    }
    
    /// <summary>
    /// Runs the executable with arguments on the calling thread and collects what it writes to stdout.
    /// </summary>
    /// <param name="command">the path to the executable whose name must end with ".exe", such as "cmd.exe" or
    /// "binaries/mybinaryfile.exe". You may surround this in double quotes and use backslash escaped file paths,
    /// such as "\"C:\path\running_palette.exe\"".</param>
    /// <param name="arguments">the arguments which will be joined into a space separated string and appended after the
    /// command. Please note that you must arrange custom escaping for any command line arguments which require it,
    /// for example if one of the arguments contains a space, you should surround it with escaped double quotes (\")
    /// and/or escape any double quotes in the string itself.</param>
    /// <returns>a list of lines written to stdout by the process; on a timeout the last line is "Timeout error".</returns>
    private static List<string> ExecWithArgs(string command, params string[] arguments)
    {
        string argumentsStr = "";
        if (arguments is null || arguments.Length == 0)
        {
            argumentsStr = "";
        }
        else
        {
            argumentsStr = string.Join(" ", arguments);
        }

        string debugCmd = command + " " + argumentsStr;
        // Device-listing commands are not logged, to keep polling noise out of the log.
        if (!debugCmd.Contains("devices") && !debugCmd.Contains("unauthorized"))
        {
            string timeNow = System.DateTime.Now.ToString("yyyy-MM-dd\'T\'HH:mm:ss.fffffff\'Z\'");
            UnityEngine.Debug.Log($"[{timeNow} -- COMMAND]\n{debugCmd}");
        }

        var startInfo = new ProcessStartInfo(command, argumentsStr);
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.UseShellExecute = false;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        var process = Process.Start(startInfo);
        // Registered so that shutdown can kill it.
        lock (processes)
            processes.Add(process);

        var stopwatch = new Stopwatch();
        stopwatch.Start();
        List<string> output = new List<string>();
        while (!process.StandardOutput.EndOfStream)
        {
            string line = process.StandardOutput.ReadLine();
            if (line != null)
            {
                output.Add(line);
                if (stopwatch.ElapsedMilliseconds > commandExecTimeoutInSec * 1000)
                {
                    output.Add("Timeout error");
                    // On timeout the process is killed before it is closed and forgotten.
                    process.Kill();
                    process.Close();
                    lock (processes)
                        processes.Remove(process);
                    return output;
                }
            }
        }

        process.WaitForExit();
        process.Close();
        lock (processes)
            processes.Remove(process);

        // remove any empty strings from the output
        output.RemoveAll(s => string.IsNullOrEmpty(s));
        // Empty lines are dropped before returning, so callers never see blank entries.
        if (output.Count > 0 && !output.Contains("List of devices attached"))
        {
            string timeNow = System.DateTime.Now.ToString("yyyy-MM-dd\'T\'HH:mm:ss.fffffff\'Z\'");
            UnityEngine.Debug.Log($"[{timeNow} -- OUTPUT]\n{string.Join("\n", output.ToArray())}");
        }

        return output;
    }
}
