/*
 * While the pointer is over this icon, the information object is shown and the raw image is
 * hidden; moving the pointer away reverses both.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class InformationIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] GameObject _information;
    [SerializeField] GameObject _RawImage;

    public void OnPointerEnter(PointerEventData eventData)
    {
        _information.gameObject.SetActive(true);
        _RawImage.gameObject.SetActive(false);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _information.gameObject.SetActive(false);
        _RawImage.gameObject.SetActive(true);
    }
}
