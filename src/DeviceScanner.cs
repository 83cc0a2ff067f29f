using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Polls "adb devices" about once a second and reports headsets that appear, go, or change state.
/// </summary>
public class DeviceScanner : MonoBehaviour
{
    static DeviceScanner instance;
    public static DeviceScanner Instance
    {
        get
        {
            if (!instance)
            {
                instance = FindObjectOfType<DeviceScanner>();
            }
            return instance;
        }
    }

    public UnityEvent<string> onDeviceAttached;
    public UnityEvent<string> onDeviceDeattached;
    /// <summary>
    /// Raised with "id|state" when a known headset's state changes, e.g. unauthorized to device.
    /// </summary>
    public UnityEvent<string> onDeviceUpdate;

    Dictionary<string, string> deviceStates = new Dictionary<string, string>();
    bool lastScanFailed;

    void Start()
    {
        StartCoroutine(Poll());
    }

    IEnumerator Poll()
    {
        while (true)
        {
            Task<List<string>> scan = AdbCommand.ExecAsync("adb devices");
            while (!scan.IsCompleted)
            {
                yield return null;
            }

            if (scan.IsFaulted)
            {
                // Logged once until a scan works again, so a missing adb does not fill the log.
                if (!lastScanFailed)
                {
                    Debug.LogException(scan.Exception.GetBaseException());
                }
                lastScanFailed = true;
            }
            else
            {
                lastScanFailed = false;
                UpdateDevices(scan.Result);
            }

            yield return new WaitForSeconds(1f);
        }
    }

    /// <summary>
    /// Lines look like "serial\tstate"; the header and adb's "* daemon" notes are skipped.
    /// </summary>
    void UpdateDevices(List<string> lines)
    {
        var seen = new Dictionary<string, string>();
        foreach (var line in lines)
        {
            var parts = line.Split(new[] { '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (line.StartsWith("List of devices") || line.StartsWith("*") || parts.Length < 2)
            {
                continue;
            }
            seen[parts[0]] = parts[1];
        }

        foreach (var device in seen)
        {
            if (!deviceStates.TryGetValue(device.Key, out var state))
            {
                deviceStates[device.Key] = device.Value;
                onDeviceAttached.Invoke(device.Key);
            }
            else if (state != device.Value)
            {
                deviceStates[device.Key] = device.Value;
                onDeviceUpdate.Invoke(device.Key + "|" + device.Value);
            }
        }

        foreach (var id in new List<string>(deviceStates.Keys))
        {
            if (!seen.ContainsKey(id))
            {
                deviceStates.Remove(id);
                onDeviceDeattached.Invoke(id);
            }
        }
    }
}
