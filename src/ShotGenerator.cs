/*
 * Produces random test shots and feeds them through GSProManager as if the device had reported
 * them, once for each ready signal from the simulator. RandomShot sends a ready update, then a
 * shot whose backspin and sidespin come from ConvertSpinData.
 */
using UnityEngine;

using Velsalio.Services;
public class ShotGenerator : MonoBehaviour, IGSProMessageHandler
{
    [SerializeField]
    private GSProManager _manager;

    [SerializeField]
    private GSProConnector _Connector;
    void Awake()
    {
        _Connector.AddHandler(this);
    }

    public void RandomShot()
    {
    
        // Range with int arguments returns whole numbers below the maximum, so speed is 40 to 59
        // and spin rate 1000 to 9999.
        float randS = UnityEngine.Random.Range(40, 60);
        float randA = UnityEngine.Random.Range(8f, 15f);
        float randD = UnityEngine.Random.Range(-5f, 5f);
        float randAxis = UnityEngine.Random.Range(-15f, 15f);
        float randSR = UnityEngine.Random.Range(1000, 10000);

        float sB;
        float sS;
        
        ConvertSpinData (randSR, randAxis, out sB, out sS);

        // State 1 with a ball found counts as ready only when the manager's selector is above 3.
        _manager?.OnReadyData(1,1);
        _manager?.OnShotData(randS, randA, randD, randSR, randAxis, sB, sS, true, true, true, true, true);
        Debug.Log ($"speed:{randS}\nangle:{randA}\ndir:{randD}\nsrate:{randSR}\nsaxis:{randAxis}\nsback:{sB}\nsside:{sS}");
    }

    public void  ConvertSpinData (float spinRate, float spinAxis, out float backSpin, out float sideSpin)
    {
        // Splits the total by the axis angle in degrees: 3000 rpm at 30° gives backspin about 2598
        // and sidespin 1500.
        backSpin = spinRate * Mathf.Cos(spinAxis * Mathf.PI/180);
        sideSpin = spinRate * Mathf.Sin(spinAxis * Mathf.PI/180);  
    }

    public void OnPlayerInfoMessage(GSPro.Player player)
    {

    }

    public void OnReadySignal()
    {
        RandomShot();
    }

    public void OnRoundEndedSignal()
    {

    }

    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {

    }

    public void OnResponseMessage(int code, string message)
    {
        
    }
}
