/*
 * Shows the app version and offers a store link when a newer one is published. Awake wires the
 * button and disables it; Start fetches a JSON config over HTTP, reads its GSProConnectorVersion
 * field and compares it with Application.version through NeedUpdate. A newer server version
 * enables the button and shows that version in blue; otherwise, including a failed request or a
 * missing field, the client version is shown in black.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Velsalio.Services
{
    public class VersionChecker : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text versionText;
        [SerializeField]
        private Button versionButton;

        /// <summary>
        /// Opened by the version button, which becomes clickable only when an update is found.
        /// </summary>
        string storeURL = "https://www.vendor.example";
        private void Awake()
        {
            versionButton.onClick.AddListener(() =>
            {
                Application.OpenURL(storeURL);
            });

            versionButton.interactable = false;
        }

        IEnumerator Start()
        {
            string clientVersion = GetClientVersion();
            string serverVersion = string.Empty;

            string url = "https://api.vendor.example/v1/config";
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                // Request and wait for the desired page.
                yield return webRequest.SendWebRequest();

                // Every failure only logs; serverVersion then stays empty, which makes NeedUpdate
                // return false.
                switch (webRequest.result)
                {
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.DataProcessingError:
                        Debug.LogError("Get server version error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.ProtocolError:
                        Debug.LogError("Get server version error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.Success:
                        {
                            // JObject.Parse throws on a body that is not a JSON object, which ends
                            // the coroutine before any text is set.
                            JObject res = JObject.Parse(webRequest.downloadHandler.text);
                            if (res["GSProConnectorVersion"] != null)
                            {
                                serverVersion = res["GSProConnectorVersion"].ToString();
                            }
                            break;
                        }
                    default:
                        break;
                }
            }

            Debug.Log($"Client : {clientVersion}, Server : {serverVersion}");

            if (NeedUpdate(clientVersion, serverVersion))
            {
                UpdateVersionText($"The new version available!!   v{serverVersion}", true);
            }
            else
            {
                UpdateVersionText($"v{clientVersion}", false);
            }
        }

        void UpdateVersionText(string version, bool enable)
        {
            versionText.text = version ?? "";
            versionText.color = enable ? Color.blue : Color.black;
            versionButton.interactable = enable;
        }

        public static string GetClientVersion()
        {
            return Application.version;
        }

        /// <summary>
        /// Compares dot-separated numeric parts from the left, a missing part counting as 0, and
        /// the first differing part decides. Example: "1.2" against "1.2.1" compares 0 with 1 in
        /// the third part, so true; "1.10" against "1.9" compares 10 with 9, so false; equal
        /// versions give false. Null or empty on either side gives false, and a non-numeric part
        /// makes int.Parse throw.
        /// </summary>
        public static bool NeedUpdate(string clientVersion, string serverVersion)
        {
            if (string.IsNullOrEmpty(clientVersion) || string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }

            string[] client = clientVersion.Split('.');
            string[] server = serverVersion.Split('.');

            for (int i = 0; i < Math.Max(client.Length, server.Length); i++)
            {
                int clientNum = i < client.Length ? int.Parse(client[i]) : 0;
                int serverNum = i < server.Length ? int.Parse(server[i]) : 0;

                if (clientNum < serverNum)
                {
                    return true;
                }

                if (clientNum > serverNum)
                {
                    return false;
                }
            }

            return false;
        }
    }
}
