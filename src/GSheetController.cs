/*
 * Records device enrollments in a local JSON file and appends each one as a row to a fixed
 * spreadsheet worksheet. Enroll adds a timestamped entry, saves, then sends all pending entries;
 * on Awake the component loads the file before sending, so rows left unsent earlier are retried.
 * The persisted sent flag stops a second append of the same row. The in-memory sending flag stops
 * a repeat while an append is in flight.
 */
using GoogleSheetsToUnity;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class GSheetController : MonoBehaviour
{

    static GSheetController instance;
    public static GSheetController Instance {

        get {

            // The first access with none registered creates a GameObject with this component, and
            // its Awake sets the same instance.
            if(instance == null) {
                var go = new GameObject("GSheetController");
                instance = go.AddComponent<GSheetController>();
            }

            return instance;

        }

    }


    static string associatedSheet = "YOUR_SPREADSHEET_ID";
    static string associatedWorksheet = "Inventory";

    private void Awake()
    {
        instance = this;
        EnrolledList.Load();
        EnrolledList.SendAllPending();
    }

    [System.Serializable]
    public class EnrolledList
    {
        public const string filename = "enrollment.norsafen";

        /// <summary>
        /// One shared list backs all the static methods, and Load overwrites its fields from the
        /// file.
        /// </summary>
        static EnrolledList instance = new EnrolledList();

        public static void Add(Data data)
        {
            instance.stored.Add(data);
            Save();
        }

        public static void Load()
        {
            var file = System.IO.Path.Combine(Application.persistentDataPath, filename);
            // If the file is missing, the list stays as it was, which is empty at startup.
            if (System.IO.File.Exists(file))
            {
                JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(file), instance);
            }
        }

        public static void Save()
        {
            var file = System.IO.Path.Combine(Application.persistentDataPath, filename);
            System.IO.File.WriteAllText(file , JsonUtility.ToJson(instance));
        }

        /// <summary>
        /// Appends every unsent row that is not already waiting for its append response. Save runs
        /// right away for the rows, and again in each append callback for its sent flag.
        /// </summary>
        public static void SendAllPending()
        {
            instance.stored.FindAll(k => !k.sent && !k.sending).ForEach(d =>
            {
                d.sending = true;
                var valueList = new List<string>();
                valueList.Add(d.name);
                valueList.Add(d.assetNumber);
                valueList.Add(d.serialNumber);
                valueList.Add(d.manufacturer);
                valueList.Add(d.model);
                valueList.Add(d.timeStamp);

                var valueRange = new GoogleSheetsToUnity.ValueRange(valueList);

                SpreadsheetManager.Append(new GSTU_Search(associatedSheet, associatedWorksheet), valueRange, response =>
                {
                    d.sending = false;
                    // On an error the entry keeps sent false with sending cleared, so the next
                    // SendAllPending call appends it again.
                    if(string.IsNullOrEmpty(response.error)) {
                        d.sent = true;
                        Save();
                    }
                });
            });
            Save();
        }

        [System.Serializable]
        public class Data
        {
            public string name;
            public string assetNumber;
            public string serialNumber;
            public string manufacturer;
            public string model;
            
            public string timeStamp;

            public bool sent;

            /// <summary>
            /// NonSerialized keeps this out of the saved file, so after a restart every unsent
            /// entry is eligible again.
            /// </summary>
            [System.NonSerialized] public bool sending;
        }

        public List<Data> stored = new List<Data>();

    }

    public static void Enroll(string name, string assetNumber, string serialNumber, string manufacturer, string model)
    {
        // The timestamp is UTC with seven fractional second digits and a Z suffix.
        EnrolledList.Add(new EnrolledList.Data() { name = name, assetNumber = assetNumber, serialNumber = serialNumber, manufacturer = manufacturer, model = model, timeStamp = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ") });
        EnrolledList.SendAllPending();
    }



    void Start()
    {

    }

}
