/*
 * Runs a bug-report screen. On Start it attaches the current and previous player logs, if present,
 * and opens a new report on UserReportingService. Submit copies the email and description into
 * that report and sends it. The send callback starts a coroutine that shows a success or error
 * popup for two seconds. A success unloads the scene, and destroying the manager clears the
 * ongoing report. isSubmitting and the black overlay block a second submit until the popup is
 * gone.
 */
using System.Collections;
using System.IO;
using System.Text;
using TMPro;
using Unity.Services.UserReporting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UserReportingManager : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField emailInput;
    [SerializeField]
    private TMP_InputField descriptionInput;
    [SerializeField]
    private Image previewImage;
    [SerializeField]
    private GameObject blackImage;
    [SerializeField]
    private GameObject successPopup;
    [SerializeField]
    private GameObject errorPopup;

    [Space]
    [SerializeField]
    private UnityEvent userReportSubmitting;

    private readonly string sceneName = "UserReporting";
    private bool isSubmitting;

    private void Awake()
    {
        // Sets the window size for this screen. OnDestroy then sets a different size when the
        // scene goes away.
        Screen.SetResolution(750, 450, false);
    }

    private void OnDestroy()
    {
        UserReportingService.Instance.ClearOngoingReport();
        Screen.SetResolution(450, 580, false);
    }

    private void Start()
    {
        // Creates an EventSystem with a standalone input module only if none exists, so the input
        // fields and buttons can receive input.
        if (Application.isPlaying && FindObjectOfType<EventSystem>() == null)
        {
            var eventSystemObject = new GameObject("EventSystem");
            eventSystemObject.AddComponent<EventSystem>();
            eventSystemObject.AddComponent<StandaloneInputModule>();
        }

        if (userReportSubmitting == null)
        {
            userReportSubmitting = new UnityEvent();
        }

        // Attach player logs
        string path = Path.Combine(Application.persistentDataPath, "Player.log");
        if (System.IO.File.Exists(path))
        {
            // FileShare.ReadWrite lets the read succeed while the running player still holds the
            // log open for writing.
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                UserReportingService.Instance.AddAttachmentToReport("Player Log", "Player.log", Encoding.UTF8.GetBytes(reader.ReadToEnd()), "text/plain");
            }
        }

        path = Path.Combine(Application.persistentDataPath, "Player-prev.log");
        if (System.IO.File.Exists(path))
        {
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                UserReportingService.Instance.AddAttachmentToReport("Player-prev Log", "Player-prev.log", Encoding.UTF8.GetBytes(reader.ReadToEnd()), "text/plain");
            }
        }

        UserReportingService.Instance.CreateNewUserReport();
    }

    private void SetThumbnail(Texture2D thumbnail)
    {
        if (previewImage != null && thumbnail != null)
        {
            previewImage.sprite = Sprite.Create(thumbnail, new Rect(0f, 0f, thumbnail.width, thumbnail.height), new Vector2(.5f, .5f));
            previewImage.preserveAspect = true;
        }
    }

    public void Submit()
    {
        // Ignores repeated submits while one is in flight and refuses an empty description.
        if (isSubmitting || descriptionInput.text.Length < 1)
        {
            return;
        }
        isSubmitting = true;
        blackImage.SetActive(true);

        // The email is used both as the summary and as the "User" dimension. "Day" holds the local
        // date as two-digit year, month and day.
        if (emailInput != null)
        {
            UserReportingService.Instance.SetReportSummary(emailInput.text);
            UserReportingService.Instance.AddDimensionValue("Day", System.DateTime.Now.ToString("yy-MM-dd"));
            UserReportingService.Instance.AddDimensionValue("User", emailInput.text);
            UserReportingService.Instance.SetReportSummary(emailInput.text);
        }
        if (descriptionInput != null)
        {
            UserReportingService.Instance.SetReportDescription(descriptionInput.text);
        }

        if (userReportSubmitting != null)
        {
            userReportSubmitting.Invoke();
        }

        // Upload progress is ignored. Only the final success flag matters.
        UserReportingService.Instance.SendUserReport((float uploadProgress) => { },
                                                    (bool success) => StartCoroutine(ShowPopup(success)));
    }

    public void Cancel()
    {
        SceneManager.UnloadSceneAsync(sceneName);
    }

    /// <summary>
    /// On failure the scene stays open and isSubmitting is reset, so the user can submit again.
    /// </summary>
    private IEnumerator ShowPopup(bool success)
    {
        GameObject popup = success ? successPopup : errorPopup;
        popup.gameObject.SetActive(true);
        yield return new WaitForSeconds(2f);
        blackImage.SetActive(false);
        popup.gameObject.SetActive(false);

        if (success)
        {
            Cancel();
        }
        isSubmitting = false;
    }
}
