/*
 * Carries an optional request body for the HTTP helpers: a form, raw bytes, or neither.
 */
using UnityEngine;

public class PostData
{
    public WWWForm paramsForm;
    public byte[] data;
}
