// Stand-in for the GoogleSheetsToUnity package: appends a row by posting it to the sheets route of
// the services stand-in ($SERVICES_URL, default http://localhost:5099). Not the package's code.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace GoogleSheetsToUnity
{
    public class GSTU_Search
    {
        internal readonly string sheetId, worksheetName;

        public GSTU_Search(string sheetId, string worksheetName)
        {
            this.sheetId = sheetId;
            this.worksheetName = worksheetName;
        }
    }

    public class ValueRange
    {
        internal readonly List<List<string>> values;

        public ValueRange(List<string> row) { values = new List<List<string>> { row }; }
    }

    public static class SpreadsheetManager
    {
        /// <summary>Calls back when the request ends; the response's error is empty on success.</summary>
        public static void Append(GSTU_Search search, ValueRange inputData, UnityAction<UnityWebRequest> callback)
        {
            var services = Environment.GetEnvironmentVariable("SERVICES_URL") ?? "http://localhost:5099";
            var url = $"{services}/v4/spreadsheets/{Uri.EscapeDataString(search.sheetId)}/values/{Uri.EscapeDataString(search.worksheetName)}:append";
            var request = UnityWebRequest.Post(url, null);
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { values = inputData.values })));
            request.SetRequestHeader("Content-Type", "application/json");
            request.SendWebRequest().completed += _ => callback(request);
        }
    }
}
