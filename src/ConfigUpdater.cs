/*
 * Opens a file picker limited to .cfg files and sends its outcome to a handler that only logs an
 * error, so no configuration is read here.
 */
using SimpleFileBrowser;
using System;
using UnityEngine;

public class ConfigUpdater : MonoBehaviour
{
    public const string SAVED_CONFIG_PREF = "CONFIG_LOCATION";

    /// <summary>
    /// Starts as an empty lambda, so invoking it with no subscribers never meets null.
    /// </summary>
    public static Action onConfigLoaded = () => { };

    public void PromptSelectConfig()
    {
        FileBrowser.SetFilters(false, ".cfg");
        // Picking a file passes only the first chosen path and cancelling passes null, and both go
        // to the same handler.
        FileBrowser.ShowLoadDialog((paths) => HandleFileSelect(paths[0]), () => HandleFileSelect(null), FileBrowser.PickMode.Files, false, null, null, "Load", "Select config");
    }

    private void HandleFileSelect(string filePath)
    {
        Debug.LogError("Config selection no longer in use, please login");
    }
}
