using UnityEngine;
using UnityEngine.UI;

public class DropdownItems : MonoBehaviour
{
    [SerializeField] private Toggle selfToggle;
    private int limit = 11;
    private DeviceView owner;

    void Update()
    {
        // The parent view is looked up once and then kept, since the null-coalescing assignment
        // skips later lookups.
        owner = owner ?? GetComponentInParent<DeviceView>();
        // Read every frame, so moving an item in the sibling order changes whether it can be
        // toggled.
        var index = transform.GetSiblingIndex();
        if (this.gameObject.name.Contains("HIDDEN"))
        {
            gameObject.SetActive(false);        // hide this toggle permanently
        }
        selfToggle.interactable = index < limit;    // only the first [limit] items are interactable, the rest are disabled
    }
}
