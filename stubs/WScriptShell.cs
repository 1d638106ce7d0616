/*
 * Stand-in for the Windows WScript.Shell COM object, which Mono does not have. Launcher.cs creates
 * it by Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"), which under Mono finds this
 * class by its ProgId in WScriptShell.dll beside Launcher.exe. Only the members the launcher calls:
 * CreateShortcut returns a shortcut of this same class, since the launcher invokes the shortcut's
 * members through the shell's type. A shortcut loads TargetPath, WorkingDirectory, IconLocation and
 * Description from its file when it exists, and Save writes them to it as four plain text lines
 * in that order (not the Windows .lnk format).
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell
{
    string path;
    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public string Description { get; set; }

    public WshShell CreateShortcut(string lnk)
    {
        var l = new List<string>(File.Exists(lnk) ? File.ReadAllLines(lnk) : new string[0]);
        while (l.Count < 4) l.Add("");
        return new WshShell { path = lnk, TargetPath = l[0], WorkingDirectory = l[1], IconLocation = l[2], Description = l[3] };
    }

    public void Save() { File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation, Description }); }
}
