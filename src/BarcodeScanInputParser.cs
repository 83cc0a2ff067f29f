using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using System.Linq;

public class BarcodeScanInputParser : MonoBehaviour
{
	[SerializeField] TMP_InputField inputField;
	[SerializeField] private int lineIndexToReadFrom;
	[SerializeField] private int linesToAcceptFromScanner;

	private void OnEnable()
	{
		inputField.onValueChanged.AddListener(InputField_onValueChanged);
		inputField.onDeselect.AddListener(InputField_onDeselect);
		// Scanner newlines stay in the text rather than submitting, so the lines can be split
		// later.
		inputField.lineType = TMP_InputField.LineType.MultiLineNewline;
		inputField.lineLimit = linesToAcceptFromScanner;
	}

	private void OnDisable()
	{
		inputField.onValueChanged.RemoveListener(InputField_onValueChanged);
		inputField.onDeselect.RemoveListener(InputField_onDeselect);
	}

	private void InputField_onDeselect(string text)
	{
		var resetTextScroll = false;
		// One break fewer than while typing: with 3 accepted lines, two breaks mark a full scan.
		// -1 turns off picking a line here too, so only the excess newlines are trimmed.
		if (lineIndexToReadFrom != -1 && text.Count(x => x == '\n') >= linesToAcceptFromScanner - 1)
		{
			var splitText = text.Split('\n');

			inputField.text = splitText[lineIndexToReadFrom];
			resetTextScroll = true;
		}

		var numberOfReturnlines = 0;
		while (inputField.text.EndsWith("\n") && numberOfReturnlines < linesToAcceptFromScanner)  //Get rid of excess newlines form the barcode scanner
		{
			if (numberOfReturnlines == 0)
				resetTextScroll = true;
			numberOfReturnlines++;
			inputField.text = inputField.text.Substring(0, inputField.text.Length - 1);
		}

		if (resetTextScroll)
			ResetTextScroll();
	}

	private void ResetTextScroll()
	{
		// Shows the start of the kept text again.
		inputField.textComponent.rectTransform.anchoredPosition = Vector2.zero;
		var caret = inputField.GetComponentInChildren<TMP_SelectionCaret>().GetComponent<RectTransform>();
		if (caret)
			caret.anchoredPosition = Vector2.zero;
	}

	private void InputField_onValueChanged(string text)
	{
		// -1 turns off trimming while typing.
		if (lineIndexToReadFrom == -1)
			return;

		if (text.Count(x => x == '\n') >= linesToAcceptFromScanner)  //Only allow a certain amount of return spaces, but these get auto-removed by the default text field
		{
			var splitText = text.Split('\n');
			inputField.text = splitText[lineIndexToReadFrom];
		}
	}
}
