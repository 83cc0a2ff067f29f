using System;
using System.Collections.Generic;

/// <summary>
/// The module list returned by the management service's all-for-headsets request, read with
/// JsonUtility.
/// </summary>
public class GetScenarios
{
    [Serializable]
    public class Response
    {
        public List<ScenarioData> data;
    }

    [Serializable]
    public class ScenarioData
    {
        public string id;
        public string name;
        public string description;
        public string bannerUri;
        public string uri;
        public List<ApkConfig> apkFiles;
    }

    [Serializable]
    public class ApkConfig
    {
        public string device;
        public string appName;
        public string sas;
        public string apkFileVersion;
        public string description;
        public List<AdditionalFile> additionalFiles;
    }

    [Serializable]
    public class AdditionalFile
    {
        public string blobName;
        public string fileName;
        public string filePath;
    }
}
