using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs in edit mode so the label shows the version in the editor as well.
/// </summary>
[ExecuteInEditMode]
public class VersionUpdater : MonoBehaviour
{

    // Start is called before the first frame update
    void Start()
    {
        GetComponent<Text>().text = "Provisioning tool v" + Application.version;
    }

    private void OnValidate()
    {
        GetComponent<Text>().text = "Provisioning tool v" + Application.version;
    }
}
