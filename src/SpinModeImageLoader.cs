/*
 * Shows a picture for the chosen spin measurement mode and keeps that mode in step with two
 * toggles. The Start coroutine fetches a JSON config and takes the two image URLs under
 * image_resources. It downloads each texture in turn and then restores the saved mode from
 * PlayerPrefs by setting the toggles. The toggle listeners added in Awake log to the console
 * through GSProManager, swap the picture and pass the mode to DRANOFENConnector. OnDestroy writes
 * the current mode back to PlayerPrefs.
 */
using Velsalio.Services;
using Newtonsoft.Json.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class SpinModeImageLoader : MonoBehaviour
{
    [SerializeField] private DRANOFENConnector _DRANOFENConnector;
    [SerializeField] private GSProManager _GSProManager;
    [SerializeField] private RawImage _image;
    [SerializeField] private Toggle _standardToggle;
    [SerializeField] private Toggle _advancedToggle;
    
    /// <summary>
    /// These stay null when the config lacks the matching key, which skips that texture download.
    /// </summary>
    private string _standardImageURL;
    private string _advancedImageURL;
    /// <summary>
    /// Null until its download succeeds; the Set*Image methods leave the picture unchanged while it
    /// is null.
    /// </summary>
    private Texture _standardTexture;
    private Texture _advancedTexture;

    private void Awake()
    {
        // The listeners act only when a toggle turns on, so turning one off does nothing here.
        _standardToggle.onValueChanged.AddListener(delegate(bool value)
        {
            if (value)
            {
                _GSProManager.UpdateConsoleLog("Use Standard spin measurement mode.");
                SetStandardImage();
                _DRANOFENConnector.SetSpinMode(SpinMode.standard);
            }
        });
        
        _advancedToggle.onValueChanged.AddListener(delegate(bool value)
        {
            if (value)
            {
                // The firmware check changes only the log text; advanced mode is still sent to the
                // device below in both cases.
                if (_DRANOFENConnector.FirmwareVersion == null || !_DRANOFENConnector.FirmwareVersion.UseSpinMode)
                {
                    _GSProManager.UpdateConsoleLog("You need to update device's OS for using Advanced mode.");
                }
                else
                {
                    _GSProManager.UpdateConsoleLog("Use Advanced spin measurement mode.");
                }
                SetAdvancedImage();
                _DRANOFENConnector.SetSpinMode(SpinMode.advanced);
            }
        });
    }

    private IEnumerator Start()
    {
        var url = "https://api.dorvorix.com/v1/config";
        // The using block disposes the request once its result has been read.
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            yield return webRequest.SendWebRequest();

            // Every failure outcome only logs, which leaves both URLs null so neither image
            // download runs.
            switch (webRequest.result)
            {
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.DataProcessingError:
                    Debug.LogError("Get spin mode image path error: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.ProtocolError:
                    Debug.LogError("Get spin mode image path error: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.Success:
                    var jObject = JObject.Parse(webRequest.downloadHandler.text);
                    if (jObject["image_resources"] != null)
                    {
                        if (jObject["image_resources"]["spin_measure_standard_GSPRO"] != null)
                        {
                            _standardImageURL = jObject["image_resources"]["spin_measure_standard_GSPRO"].ToString();
                        }

                        if (jObject["image_resources"]["spin_measure_advanced_GSPRO"] != null)
                        {
                            _advancedImageURL = jObject["image_resources"]["spin_measure_advanced_GSPRO"].ToString();
                        }
                    }
                    break;
            }
        }

        // Textures load in sequence, so the advanced request starts only after the standard one
        // has finished.
        if (_standardImageURL != null)
        {
            using (UnityWebRequest webRequest = UnityWebRequestTexture.GetTexture(_standardImageURL))
            {
                yield return webRequest.SendWebRequest();

                switch (webRequest.result)
                {
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.DataProcessingError:
                        Debug.LogError("Get standard spin mode image error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.ProtocolError:
                        Debug.LogError("Get standard spin mode image error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.Success:
                        _standardTexture = DownloadHandlerTexture.GetContent(webRequest);
                        break;
                }
            }
        }
        
        if (_advancedImageURL != null)
        {
            using (UnityWebRequest webRequest = UnityWebRequestTexture.GetTexture(_advancedImageURL))
            {
                yield return webRequest.SendWebRequest();

                switch (webRequest.result)
                {
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.DataProcessingError:
                        Debug.LogError("Get advanced spin mode image error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.ProtocolError:
                        Debug.LogError("Get advanced spin mode image error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.Success:
                        _advancedTexture = DownloadHandlerTexture.GetContent(webRequest);
                        break;
                }
            }
        }
        
        // This runs after the downloads so that the restored toggle can show its image; a missing
        // key yields SpinMode.standard.
        var spinMode = PlayerPrefs.GetInt("SpinMode", SpinMode.standard);

        if (spinMode == SpinMode.standard)
        {
            // Setting isOn fires the listeners from Awake when the value actually changes, so
            // restoring a mode can also log and call SetSpinMode.
            _standardToggle.isOn = true;
            _advancedToggle.isOn = false;
            SetStandardImage();
        }
        else if (spinMode == SpinMode.advanced)
        {
            _standardToggle.isOn = false;
            _advancedToggle.isOn = true;
            SetAdvancedImage();
        }
    }

    private void OnDestroy()
    {
        // Any state with the standard toggle off is saved as advanced, including the case where
        // both toggles are off.
        var useSpinMode = _standardToggle.isOn ? SpinMode.standard : SpinMode.advanced;
        PlayerPrefs.SetInt("SpinMode", useSpinMode);
    }

    public void SetStandardImage()
    {
        if (_standardTexture != null)
        {
            _image.texture = _standardTexture;
        }
    }

    public void SetAdvancedImage()
    {
        if (_advancedTexture != null)
        {
            _image.texture = _advancedTexture;
        }
    }
}
