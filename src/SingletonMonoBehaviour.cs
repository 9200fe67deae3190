/*
 * A generic singleton base for components. Instance returns the stored object, otherwise finds one
 * in the scene, and only if none exists creates a named GameObject that survives scene loads.
 * Awake keeps the first instance and destroys the GameObject of any later one. Once the
 * application quits, Instance returns null instead of creating a new object.
 */
using UnityEngine;

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : Component
{
    private static T instance;
    public static T Instance
    {
        get
        {
            if (Quitting)
            {
                return null;
            }
            if (instance == null)
            {
                instance = (T)FindObjectOfType(typeof(T));
                if (instance == null)
                {
                    SetupInstance();
                }
            }
            return instance;
        }
    }

    public virtual void Awake()
    {
        RemoveDuplicates();
        // A duplicate's Destroy takes effect at the end of the frame, so only the kept instance
        // goes on to OnAwake.
        if (instance == this)
        {
            OnAwake();
        }
    }

    private static void SetupInstance()
    {
        instance = (T)FindObjectOfType(typeof(T));
        if (instance == null)
        {
            GameObject gameObj = new GameObject();
            gameObj.name = typeof(T).Name;
            instance = gameObj.AddComponent<T>();
            DontDestroyOnLoad(gameObj);
        }
    }

    private void RemoveDuplicates()
    {
        // The second test lets a component re-claim the slot when the stored instance sits on its
        // own GameObject, so that GameObject is not destroyed.
        if (instance == null || instance != null && instance.gameObject == gameObject)
        {
            instance = this as T;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    protected virtual void OnAwake() { }

    /// <summary>
    /// Static per closed generic type, so each T keeps its own flag.
    /// </summary>
    public static bool Quitting { get; private set; }
    protected virtual void OnApplicationQuit()
    {
        Quitting = true;
    }
}
