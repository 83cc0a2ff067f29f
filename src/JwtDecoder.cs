/*
 * Decodes a JWT's payload, the middle of its three dot-separated parts, into a SimpleJSON node
 * without checking the signature.
 */
using System;
using UnityEngine;
using SimpleJSON;
using System.Text;

public static class JwtDecoder
{
    public static JSONNode Decode(string jwt)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3)
        {
            throw new ArgumentException("Invalid JWT format.");
        }
        var payload = DecodeBase64(parts[1]);
        return JSON.Parse(payload);
    }

    private static string DecodeBase64(string input)
    {
        // Converts base64url to standard Base64 and pads to a multiple of four. For example, a
        // 10-character part gets two '=' to reach 12.
        var paddedInput = input.Replace('-', '+').Replace('_', '/');
        while (paddedInput.Length % 4 != 0)
        {
            paddedInput += "=";
        }
        var bytes = Convert.FromBase64String(paddedInput);
        return Encoding.UTF8.GetString(bytes);
    }
}
