/*
 * Turns a total spin rate and a spin axis in degrees into back spin and side spin.
 */
using Velsalio;
using Velsalio.Services;
using Newtonsoft.Json;
using UnityEngine;

public class LanteVioTester : MonoBehaviour
{
    [SerializeField]
    private LanteVioManager _manager;

    public void ConvertSpinData(float spinRate, float spinAxis, out float backSpin, out float sideSpin)
    {
        // For example, 3000 at 30 degrees gives about 2598 back spin and 1500 side spin.
        backSpin = spinRate * Mathf.Cos(spinAxis * Mathf.PI / 180);
        sideSpin = spinRate * Mathf.Sin(spinAxis * Mathf.PI / 180);
    }
}
