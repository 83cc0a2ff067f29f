using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// One headset's panel in the device list: its id, its model as read over adb, and its log lines.
/// </summary>
public class DeviceView : MonoBehaviour
{
    [SerializeField] Text idText;
    [SerializeField] Text modelText;

    public string deviceId;
    public string model = "Unknown";
    public UnityEvent<string> onLogOutput;

    /// <summary>
    /// The model stays "Unknown" while adb cannot read it, for example while the headset is
    /// unauthorized.
    /// </summary>
    public async void Setup(string id)
    {
        deviceId = id;
        idText.text = id;
        modelText.text = model;

        var readModel = await AdbCommand.GetPropAsync(id, AdbCommand.PROP_MODEL);
        if (!string.IsNullOrWhiteSpace(readModel))
        {
            model = readModel;
        }
        modelText.text = model;
    }

    public void LogLine(string line)
    {
        onLogOutput.Invoke(line);
    }
}
