/*
 * Lets the user choose swing stick or club separately for full clubs and for the putter. Each
 * choice is logged through GSProManager, and both toggle states are passed to it together whenever
 * either toggle changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class SwingStickOption : MonoBehaviour
{
    [SerializeField] private Toggle _drirToggle;
    [SerializeField] private Toggle _ptToggle;

    [Space] [SerializeField] private GSProManager _GSProManager;

    private void Awake()
    {
        _drirToggle.onValueChanged.AddListener(delegate(bool value)
        {
            if (value)
            {
                _GSProManager.UpdateConsoleLog("Use swing stick for Driver/Wood/Hybrid/Iron/Wedge.");
            }
            else
            {
                _GSProManager.UpdateConsoleLog("Use club for Driver/Wood/Hybrid/Iron/Wedge.");
            }
            // Both flags are sent on each change, so GSProManager gets the pair rather than only
            // the toggle that changed.
            SetSwingStickMode();
        });
        
        _ptToggle.onValueChanged.AddListener(delegate(bool value)
        {
            if (value)
            {
                _GSProManager.UpdateConsoleLog("Use swing stick for Putter.");
            }
            else
            {
                _GSProManager.UpdateConsoleLog("Use club for Putter.");
            }
            SetSwingStickMode();
        });

        PlayerPrefs.GetInt("SwingStickDRIR");
        PlayerPrefs.GetInt("SwingStickPT");

        // Both options start off on every Awake. Because the listeners are already attached, a
        // toggle that was on in the scene fires them and logs the club message.
        _drirToggle.isOn = false;
        _ptToggle.isOn = false;
    }

    private void SetSwingStickMode()
    {
        _GSProManager.SetSwingStickMode(_drirToggle.isOn, _ptToggle.isOn);
    }
}
