/*
 * Keeps one cloned device view per device id, created from a template and destroyed on removal. It
 * also collects log lines into a Text that is swapped for a fresh empty clone once it passes 200
 * lines; older Texts stay in place under the same parent. Device views forward their log output
 * into whichever Text is current.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DeviceListView : MonoBehaviour
{
    [SerializeField] protected DeviceView deviceViewTemplate;
    public Text logText;
    [SerializeField] Scrollbar verticalScrollbar;

    public Dictionary<string, DeviceView> managedDeviceViews = new Dictionary<string, DeviceView>();
    public Dictionary<string, string> deviceAuthorizedStates = new Dictionary<string, string>();

    string lastLine = string.Empty;

    private void Awake()
    {
        logText.gameObject.SetActive(false);
        CreateNewLogText();
    }

    /// <summary>
    /// Later logs go to a fresh, empty copy, so no single Text grows without limit.
    /// </summary>
    void CreateNewLogText()
    {
        logText = Instantiate(logText, logText.transform.parent);
        logText.text = string.Empty;
        logText.gameObject.SetActive(true);
    }

    public void AddDeviceView(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        if (managedDeviceViews.ContainsKey(id))
            return;

        var deviceView = Instantiate(deviceViewTemplate, deviceViewTemplate.transform.parent, false);
        deviceView.onLogOutput.AddListener((log) =>
        {
            // The lambda reads the logText field at call time, so after a rollover device logs go
            // to the new Text.
            logText.text += log + "\r\n";

        });
        managedDeviceViews.Add(id, deviceView);
        deviceView.Setup(id);
        deviceView.gameObject.SetActive(true);
    }

    public void DeviceUpdate(string idAndState)
    {
        var parts = idAndState.Split('|');

        if (managedDeviceViews.ContainsKey(parts[0]))
        {
            var view = managedDeviceViews[parts[0]];
            // A view whose model still reads Unknown is set up again, so each state update retries
            // setup until the model is known.
            if (view.model == "Unknown")
            {
                view.Setup(parts[0]);
            }
        }
    }

    public void RemoveDeviceView(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        DeviceView deviceView = null;
        if (!managedDeviceViews.TryGetValue(id, out deviceView))
            return;

        Destroy(deviceView.gameObject);
        managedDeviceViews.Remove(id);
    }

    public void LogLine(string line)
    {
        // Blank lines and repeats of the previous line are dropped. lastLine is set before the
        // drag check, so a line skipped while dragging is not shown later either.
        if (string.IsNullOrWhiteSpace(line) || lastLine == line)
            return;

        lastLine = line;

        // While the scrollbar is selected and the left button is held, the line is not appended,
        // leaving the user's drag position alone.
        if (verticalScrollbar.gameObject == EventSystem.current.currentSelectedGameObject && Input.GetMouseButton(0))
            return;

        logText.text += line + "\r\n";

        logText.GetComponentInParent<ScrollRect>().verticalNormalizedPosition = 0;

        if (logText.text.Split('\n').Length > 200)
            CreateNewLogText();
    }
}
