/*
 * Runs GET, POST, DELETE and file-download requests as coroutines over UnityWebRequest, each
 * passing the finished request to a callback. Every request joins the shared activeRequests list
 * while in flight and leaves it when done. Release can abort them all at once, for example on
 * shutdown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

public static class HTTP
{
    private static HttpClient client;
    private static HttpClient Client
    {
        get
        {
            if (client == null)
            {
                client = new HttpClient();
            }
            return client;
        }
    }

    /// <summary>
    /// A null postData gives a request with no form. A raw byte body replaces the form's upload
    /// handler and gets a fresh buffer for the response.
    /// </summary>
    public static IEnumerator Post(string url, PostData postData, Dictionary<string, string> headers, Action<UnityWebRequest> response)
    {
        var www = UnityWebRequest.Post(url, postData?.paramsForm);
        if (postData?.data != null)
        {
            www.uploadHandler = new UploadHandlerRaw(postData.data);
            www.downloadHandler = new DownloadHandlerBuffer();
        }
        // The request is tracked from here until the callback, so Release can abort it.
        activeRequests.Add(www);
        Debug.Log($"post attempting for url {url}");
        if (headers != null)
        {
            foreach (var header in headers)
            {
                Debug.Log($"key {header.Key}");
                www.SetRequestHeader(header.Key, header.Value);
            }
        }
        yield return www.SendWebRequest();
        // Waits frame by frame until the response buffer is complete. Errors skip the wait and go
        // straight to the callback.
        if (www.result == UnityWebRequest.Result.InProgress || www.result == UnityWebRequest.Result.Success)
        {
            while (!www.downloadHandler.isDone)
            {
                yield return null;
            }
        }

        activeRequests.Remove(www);
        response(www);
    }
    public static IEnumerator Delete(string url, PostData postData, Dictionary<string, string> headers, Action<UnityWebRequest> response)
    {
        // UnityWebRequest.Delete sets no download handler of its own, so a response handler exists
        // only when a body is attached.
        var www = UnityWebRequest.Delete(url);
        if (postData?.data != null)
        {
            www.uploadHandler = new UploadHandlerRaw(postData.data);
            www.downloadHandler = new DownloadHandlerBuffer();
        }
        activeRequests.Add(www);
        Debug.Log($"post attempting for url {url}");
        if (headers != null)
        {
            foreach (var header in headers)
            {
                Debug.Log($"key {header.Key}");
                www.SetRequestHeader(header.Key, header.Value);
            }
        }
        yield return www.SendWebRequest();
        // Without a body there is no download handler to wait for.
        if ((www.result == UnityWebRequest.Result.InProgress || www.result == UnityWebRequest.Result.Success) && www.downloadHandler != null)
        {
            while (!www.downloadHandler.isDone)
            {
                yield return null;
            }
        }

        activeRequests.Remove(www);
        response(www);
    }

    public static IEnumerator Get(string url, Dictionary<string, string> headers, Action<UnityWebRequest> response)
    {
        var www = UnityWebRequest.Get(url);
        activeRequests.Add(www);
        if (headers != null)
        {
            foreach (var header in headers)
            {
                www.SetRequestHeader(header.Key, header.Value);
            }
        }
        yield return www.SendWebRequest();
        activeRequests.Remove(www);
        response(www);
    }

    /// <summary>
    /// Streams the response straight into filePath. headers must not be null, since it is iterated
    /// without a check. The outcome reaches the caller only through progress: fractions while
    /// running, 1 on success and -1 on failure.
    /// </summary>
    public static IEnumerator DownloadAsync(string requestUri, string filePath, Dictionary<string, string> headers, IProgress<float> progress = null,
        CancellationToken cancellationToken = default)
    {
        var www = new UnityWebRequest(requestUri)
        {
            downloadHandler = new DownloadHandlerFile(filePath)
        };
        activeRequests.Add(www);
        Debug.Log($"requestUri={requestUri}");
        foreach (var header in headers)
        {
            www.SetRequestHeader(header.Key, header.Value);
            Debug.Log($"header.Key={header.Key}");
        }
        // Not yielded. The loop below polls the request once per frame, which lets it report
        // progress and react to cancellation.
        www.SendWebRequest();
        Debug.Log("request sent");
        if (www.result == UnityWebRequest.Result.Success || www.result == UnityWebRequest.Result.InProgress)
        {
            while (!www.isDone)
            {
                // Abort only stops the transfer, and the loop keeps polling until isDone turns
                // true.
                if (cancellationToken.IsCancellationRequested)
                    www.Abort();
                // Once every byte has arrived, progress is no longer reported and the loop waits
                // for the request to finish.
                if (www.downloadProgress != 1f)
                {
                    progress?.Report(www.downloadProgress);
                }
                yield return null;
            }
        }
        activeRequests.Remove(www);
        // Anything but status 200, or a cancelled download, counts as failure and is reported to
        // progress as -1; success reports 1.
        if (www.responseCode != 200 || cancellationToken.IsCancellationRequested)
        {
            Debug.LogError("failed download " + www.responseCode);
            Debug.LogError("status " + www.result);
            // Disposing releases the request together with its file download handler.
            www.Dispose();
            progress?.Report(-1f);
            yield break;
        }
        www.Dispose();
        progress?.Report(1f);
        Debug.Log($"Download finished");
    }

    /// <summary>
    /// Shared by all the methods above and emptied by Release.
    /// </summary>
    private static List<UnityWebRequest> activeRequests = new List<UnityWebRequest>();

    public static void Release()
    {
        // Aborts every request still in flight and then clears the list.
        activeRequests.ForEach(request => request.Abort());
        activeRequests.Clear();
    }
}
