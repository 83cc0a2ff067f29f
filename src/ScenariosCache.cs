/*
 * Serializable wrapper holding a list of scenario configs for JSON.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ScenariosCache
{
    public List<Scenario.ScenarioConfig> scenarios;
}
