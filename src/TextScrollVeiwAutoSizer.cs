/*
 * Grows the scroll content to fit its text: each frame it compares the text length with the last
 * length seen and, when they differ, sets the content height.
 */
using TMPro;
using UnityEngine;

public class TextScrollVeiwAutoSizer : MonoBehaviour
{
    [SerializeField] private TMP_Text _text;
    [SerializeField] private RectTransform _contentRectTransform;

    private int _len;

    private void Awake()
    {
        if (_text != null)
        {
            _len = _text.text.Length;
        }
    }
    
    void Update()
    {
        if (_text == null || _contentRectTransform == null)
        {
            return;
        }
        
        if (_len != _text.text.Length)
        {
            _len = _text.text.Length;
            // Width stays as is, and height is the text's preferred height plus 20 units of
            // padding, so 380 becomes 400.
            _contentRectTransform.sizeDelta = new Vector2(_contentRectTransform.sizeDelta.x, _text.preferredHeight + 20f);
        }
    }
}
