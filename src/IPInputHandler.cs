/*
 * Watches input fields that each hold one part of an IPv4 address. On every edit it checks the
 * edited part, colours its text, and passes either the dot-joined address or the loopback fallback
 * to the connector.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class IPInputHandler : MonoBehaviour
{
    [SerializeField] private TMP_InputField[] _inputFields;
    [SerializeField] private GSProConnector _GSProConnector;

    private void Awake()
    {
        for(int i = 0; i < _inputFields.Length; i++)
        {
            // Copy of the loop counter, so each listener reads its own field rather than the final
            // value of i.
            int index = i;
            _inputFields[i].onValueChanged.AddListener((value) =>
            {
                OnValueChanged(_inputFields[index].textComponent, value);
            });
        }
    }

    private void OnValueChanged(TMP_Text textComponent, string value)
    {
        try
        {
            var val = int.Parse(value);
            if(val >= 0 && val <= 255)
            {
                textComponent.color = Color.black;

                // 4つのIPアドレス取得
                string ip = string.Empty;
                for (int i = 0; i < _inputFields.Length; i++)
                {
                    ip += _inputFields[i].text;
                    if(i != _inputFields.Length - 1)
                    {
                        ip += ".";
                    }
                }
                SetIP(ip);
            }
            else
            {
                throw new Exception();
            }
        }
        catch
        {
            // Reached for empty or non-numeric text as well as for values outside 0 to 255.
            textComponent.color = Color.red;
            SetIP("127.0.0.1");
        }
    }

    private void SetIP(string ip)
    {
        if (_GSProConnector != null)
        {
            _GSProConnector.SetIP(ip);
        }
    }
}
