/*
 * Recolors a graphic every frame to one of two colors, depending on whether a selectable is
 * interactable.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonStateFollower : MonoBehaviour
{
	[SerializeField] private Selectable targetSelectable;
	[SerializeField] private Color selectableInteractableColor;
	[SerializeField] private Color selectableNotInteractableColor;
	[SerializeField] private Graphic targetGraphic;

	void Update()
	{
		// Polling each frame picks up interactability changes made anywhere, at most one frame
		// later.
		targetGraphic.color = targetSelectable.IsInteractable() ? selectableInteractableColor : selectableNotInteractableColor;
	}
}
