/*
 * Keeps the app's settings as JSON in a file under Unity's persistent data path. Each read of
 * current re-parses that file into a fresh instance, and SaveConfig writes it, sets the system
 * settings file name from the region and reloads. Read and write failures are logged, not thrown.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

[Serializable]
public class Config
{
    public string region = "";
    public string companyLogo = "";
    public string company360 = "";
    public string orgCode = "galderel";
    public string environment = "enterprise";
    
    public static string configFilePath => Path.Combine(Application.persistentDataPath, "activeconfig.cfg");

    public static string currentUsername = "randomusername"; // base64-encoded username
    public static string currentPassword = "randompassword"; // base64-encoded password

    public static string getCurrentUsername()
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(currentUsername));
    }

    public static string getCurrentPassword()
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(currentPassword));
    }

    static Config instance = null;

    public bool isNewArch;

    /// <summary>
    /// Each access reads the file again and returns a new object, so changes to a returned instance
    /// are lost unless passed to SaveConfig.
    /// </summary>
    public static Config current
    {
        get
        {
            ReloadConfig();
            return instance;
        }
    }

    /// <summary>
    /// If the file is missing or unparsable the exception is logged and the field initializer
    /// defaults remain.
    /// </summary>
    public static void ReloadConfig()
    {
        instance = new Config();
        try
        {
            JsonUtility.FromJsonOverwrite(File.ReadAllText(configFilePath), instance);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Writes the fallback, or defaults, only when no file exists; an existing file is never
    /// overwritten here.
    /// </summary>
    public static void Initialize(Config fallbackConfigValues = null)
    {
        if (!File.Exists(configFilePath))
        {
            SaveConfig(fallbackConfigValues ?? new Config());
        }
    }

    public static void SaveConfig(Config config)
    {
        try
        {
            File.WriteAllText(configFilePath, JsonUtility.ToJson(config));
            // For example region "eu" gives "EU_systemconfig.system".
            SystemConfig.settingsFileName = config.region.ToUpper() + "_systemconfig.system";
            ReloadConfig();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Checks only that the file reads and parses into a Config; field values are not checked.
    /// </summary>
    public static bool Validate(string file)
    {
        if (String.IsNullOrEmpty(file))
            return false;
        
        try
        {
            var config = new Config();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(file), config);
        }
        catch (Exception e)
        {
            Debug.LogError("Invalid config " + e.Message);
            return false;
        }

        return true;
    }
}
