/*
 * Runs the aapt tool bundled under streaming assets and reads an APK's package name and version.
 * Each command passes through CreateAAPTCmd, which drops a leading "aapt" word and prefixes the
 * quoted tool path, then goes to CommandUtil, sync or async, returning output lines.
 * ReadPackageInfoFromAPK runs "dump badging" and parses the first line holding the package marker.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;

public class AAPTCommand
{
    /// <summary>
    /// Quoted so a tool path containing spaces stays one argument.
    /// </summary>
    public readonly static string aaptPath = string.Format("\"{0}{1}\"", Application.streamingAssetsPath, "/platform-tools/aapt.exe");

    /// <summary>
    ///generate full AAPT command string
    /// </summary>
    private static string CreateAAPTCmd(string cmd)
    {
        //trim the head and tail space
        if (string.IsNullOrWhiteSpace(cmd))
            cmd = "";
        cmd = cmd.TrimStart(' ').TrimEnd(' ');

        //if the first word is "aapt", remove it
        if (cmd.StartsWith("aapt "))
            if (cmd.Length > 5)
                cmd = cmd.Substring(5);
            else
                cmd = "";
        else if ("aapt" == cmd)
            cmd = "";

        //generate full AAPT command string, including aapt path
        cmd = string.Join(" ", aaptPath, cmd);

        return cmd;
    }

    public static List<string> Exec(string cmd)
    {
        return CommandUtil.Exec(CreateAAPTCmd(cmd));
    }

    public static async Task<List<string>> ExecAsync(string cmd)
    {
        return await CommandUtil.ExecAsync(CreateAAPTCmd(cmd));
    }

    public static async Task<PackageInfo> ReadPackageInfoFromAPK(string apkFullPath)
    {
        // Quotes are stripped here and re-added in the command, so quoted or unquoted input works;
        // a missing file returns null without running aapt.
        string unquotedPath = apkFullPath.Replace("\"", string.Empty);
        if (string.IsNullOrWhiteSpace(unquotedPath) || !File.Exists(unquotedPath))
            return null;

        List<string> contents = await AAPTCommand.ExecAsync("aapt dump badging \"" + unquotedPath + "\"");
        string markerStr = "package: name='";
        string targetLine = contents.Find(x => x.Contains(markerStr));

        if (targetLine == null)
            return null;
        // Lazy groups stop at the next quote; if no versionName follows, the match fails and both
        // values come out empty.
        Match m = Regex.Match(targetLine, @"(?:package: name=')(?<id>.*?)(?:').*?(?: versionName=')(?<ver>.*?)(?:')");

        PackageInfo info = null;
        try
        {
            info = new PackageInfo()
            {
                packageName = m.Groups["id"].Value,
                versionName = m.Groups["ver"].Value,
            };
        }
        catch (System.Exception)
        {
            info = null;
        }


        return info;
    }

}
