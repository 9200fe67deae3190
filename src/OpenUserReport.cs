/*
 * Initialises Unity Services and configures user reporting on start, then on request captures a
 * screenshot and opens the reporting scene on top. The canvas is switched to camera space for a
 * frame so the screenshot taken through the camera includes the UI, then switched back to overlay.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Unity.Services.Core;
using Unity.Services.UserReporting;
using Unity.Services.UserReporting.Client;

public class OpenUserReport : MonoBehaviour
{
    [SerializeField]
    private Camera _camera;
    [SerializeField]
    private Canvas _canvas;

    bool isOpening;

    async void Start()
    {
        await UnityServices.InitializeAsync();

        UserReportingClientConfiguration configuration = new UserReportingClientConfiguration(
            5,
            5,
            100,
            100,
            MetricsGatheringMode.Legacy
        );
        UserReportingService.Instance.Configure(configuration);
    }

    public void OpenUserReportScene()
    {
        // Blocks a second coroutine while one is running.
        if(isOpening)
        {
            return;
        }
        isOpening = true;
        StartCoroutine(TakeScreenShotAndLoadScene());
    }

    IEnumerator TakeScreenShotAndLoadScene()
    {
        _canvas.renderMode = RenderMode.ScreenSpaceCamera;
        _canvas.worldCamera = _camera;
        // Waits one frame so the canvas renders through the camera before the capture.
        yield return null;
        UserReportingService.Instance.TakeScreenshot(Screen.width, Screen.height, _camera);
        yield return new WaitForSeconds(0.5f);
        // The additive load keeps the current scene under the report UI; the flag clears at once,
        // without waiting for the load.
        SceneManager.LoadSceneAsync("UserReporting", LoadSceneMode.Additive);
        isOpening = false;
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    }
}
