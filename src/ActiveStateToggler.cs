/*
 * Flips its GameObject's own active flag on each Toggle call.
 */
using UnityEngine;

public class ActiveStateToggler : MonoBehaviour
{
    public void Toggle()
    {
        gameObject.SetActive(!gameObject.activeSelf);
    }
}
