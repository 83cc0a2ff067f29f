using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class WifiView : MonoBehaviour
{
    [SerializeField] GameObject container;


    [SerializeField] InputField ssidInput;
    [SerializeField] InputField passwordInput;

    private WifiConnectionAttempt activeConnectionAttempt;

    private string currentTargetDevice = "";


    /// <summary>
    /// Remembers the headset for the next TryConnect and shows the entry panel.
    /// </summary>
    public void PromptConnect(string targetDeviceId)
    {
        currentTargetDevice = targetDeviceId;
        container.SetActive(true);
    }

    public async void TryConnect()
    {
        // Only possible if TryConnect runs before any PromptConnect has set a headset.
        if(string.IsNullOrEmpty(currentTargetDevice)) { throw new Exception("targetDeviceId cannot be null or empty"); }

        // The device id must already be a key in the list's managed views, otherwise the lookup
        // throws.
        DeviceView deviceView = GameObject.FindObjectOfType<DeviceListView>().managedDeviceViews[currentTargetDevice];


        

        deviceView.LogLine(deviceView.deviceId + " ~~~ Setting Wifi ~~~");

        this.activeConnectionAttempt = new WifiConnectionAttempt(ssidInput.text, passwordInput.text, currentTargetDevice);

        // The broadcast runs off the main thread so the interface keeps responding while the
        // command executes; its output then goes to the headset's log, and a failure to the
        // program's log.
        var output = await Task.Run(async () =>
        {
            return await this.activeConnectionAttempt.AttemptConnect();
        });
        output.ForEach(deviceView.LogLine);
    }

}
