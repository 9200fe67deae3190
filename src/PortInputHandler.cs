/*
 * Checks a single port field on each edit, colours its text, and passes either the parsed port or
 * 921 to the connector.
 */
using UnityEngine;
using TMPro;
using System;

public class PortInputHandler : MonoBehaviour
{
    [SerializeField] private TMP_InputField _inputField;
    [SerializeField] private GSProConnector _GSProConnector;

    private void Awake()
    {
        _inputField.onValueChanged.AddListener(OnValueChanged);
    }

    private void OnValueChanged(string value)
    {
        try
        {
            // Empty or non-numeric text throws here and, like values outside 0 to 65535, ends in
            // the red fallback below.
            var port = int.Parse(value);
            if(port >= 0 && port <= 65535)
            {
                _inputField.textComponent.color = Color.black;
                SetPort(port);
            }
            else
            {
                throw new Exception();
            }
        }
        catch
        {
            _inputField.textComponent.color = Color.red;
            SetPort(921);
        }
    }

    private void SetPort(int port)
    {
        if (_GSProConnector != null)
        {
            _GSProConnector.SetPort(port);
        }
    }
}
