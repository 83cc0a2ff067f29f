// Stand-in for the SimpleFileBrowser package: a console dialog that reads the chosen path from
// standard input (an empty line cancels). Not the package's code.
using System;
using System.IO;

namespace SimpleFileBrowser
{
    public class FileBrowser
    {
        public enum PickMode { Files, Folders, FilesAndFolders }

        public delegate void OnSuccess(string[] paths);
        public delegate void OnCancel();

        static string[] shownFilters = Array.Empty<string>();

        public static void SetFilters(bool showAllFilesFilter, params string[] filters) => shownFilters = filters;

        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            // Blocks on standard input and calls the callback before returning; the package's
            // dialog returns at once and calls back later from its UI.
            while (true)
            {
                Console.Out.WriteLine($"{title} ({string.Join(", ", shownFilters)}): type a path and press Enter, or an empty line to cancel");
                var line = Console.In.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    onCancel?.Invoke();
                    return true;
                }
                if (File.Exists(line) || (pickMode != PickMode.Files && Directory.Exists(line)))
                {
                    onSuccess?.Invoke(new[] { Path.GetFullPath(line) });
                    return true;
                }
                Console.Out.WriteLine($"{loadButtonText}: no such {(pickMode == PickMode.Files ? "file" : "path")}: {line}");
            }
        }
    }
}
