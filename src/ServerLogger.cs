/*
 * Waits until both the simulator and device connectors report connected, then posts the device
 * UUID once as a form field to a statistics endpoint and logs it. It runs once per component start
 * and does not retry.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Velsalio.Services;

public class ServerLogger : MonoBehaviour
{
    [SerializeField]
    private GSProConnector m_Connector;
    [SerializeField]
    private DRANOFENConnector m_DRANOFENConnector;

    private string url = "https://stat.launchmonitor.example/v1/device";

    IEnumerator Start()
    {
        yield return new WaitUntil(() => {
            // Checked every frame; if either side never connects, nothing is sent.
            return m_Connector.IsConnected && m_DRANOFENConnector.IsConnected;
        });

        List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
        var uuid = m_DRANOFENConnector.GetDeviceUuid();

        if (string.IsNullOrEmpty(uuid))
        {
            // Without a UUID nothing is posted and the coroutine ends.
            yield break;
        }

        // The whole query-style string goes as a single unnamed form section.
        formData.Add(new MultipartFormDataSection("cn=gspro&sn=" + uuid));

        UnityWebRequest www = UnityWebRequest.Post(url, formData);

        yield return www.SendWebRequest();
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log("serial number:" + uuid + " uses gspro");
        }
        else
        {
            Debug.Log("serial number:" + uuid + " uses gspro");
        }
        // Disposed after either outcome, once the request has finished.
        www.Dispose();
    }
}
