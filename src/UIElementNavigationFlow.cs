/*
 * Keeps keyboard focus on the first input field when the form opens, with the caret at the end of
 * its text. Tab cycles through the active selectables in list order, and Return or keypad Enter
 * acts as a click on the login button.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIElementNavigationFlow : MonoBehaviour
{
    public List<Selectable> selectables;

    public Button login;

    void OnEnable()
    {
        StartCoroutine(ForceSelectFor(0.15f));
    }

    public void ForceSelect()
    {
        var first = selectables.First() as TMP_InputField;

        EventSystem.current.SetSelectedGameObject(first.gameObject);

        var caretIndex = first.text.Length;

        first.caretPosition = caretIndex;

        first.selectionAnchorPosition = caretIndex;

        first.selectionFocusPosition = caretIndex;

        first.Select();

        first.ActivateInputField();
    }

    IEnumerator ForceSelectFor(float seconds)
    {
        var first = selectables.First() as TMP_InputField;

        // Focus is forced every frame for at least the given time and then until the first field
        // is actually selected, so the loop may run longer than that time.
        while (seconds > 0 || EventSystem.current.currentSelectedGameObject != first.gameObject)
        {

            ForceSelect();

            seconds -= Mathf.Min(Time.fixedDeltaTime, Time.deltaTime);

            yield return new WaitForEndOfFrame();
        }
    }
    
    void Update()
    {
        if(Input.GetKeyDown(KeyCode.Tab))
        {
            // FindIndex returns -1 when nothing in the list is selected, so the search starts at
            // index 0. Past the last active item it wraps to the first.
            var i = selectables.FindIndex(k => k.gameObject == EventSystem.current.currentSelectedGameObject) + 1;

            for(; i < selectables.Count; i++)
            {
                if (selectables[i].gameObject.activeInHierarchy)
                {
                    selectables[i].Select();

                    return;
                }
            }

            selectables[0].Select();
        }
        if(Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            login.onClick.Invoke();
        }
    }
}
