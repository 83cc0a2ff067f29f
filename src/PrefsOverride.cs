/*
 * Declares serializable string key and value pairs collected in a list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PrefsOverride
{
    public List<Pair> pairs;
}

[Serializable]
public class Pair
{
    public string key;
    public string value;
}
