/*
 * Loads the "GSPro" scene as soon as this component wakes, replacing the current scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Initializer : MonoBehaviour
{
    void Awake()
    {
        SceneManager.LoadScene("GSPro");
    }
}
