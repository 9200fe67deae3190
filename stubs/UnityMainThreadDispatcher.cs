// Replacement for the outside script UnityMainThreadDispatcher (not its code): actions enqueued
// from any thread run in order in the Update of the dispatcher placed in the scene.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
    static UnityMainThreadDispatcher s_Instance;
    readonly Queue<Action> m_Actions = new Queue<Action>();

    public static UnityMainThreadDispatcher Instance()
    {
        var instance = s_Instance;
        if (instance == null)
        {
            throw new InvalidOperationException("No UnityMainThreadDispatcher in the scene.");
        }
        return instance;
    }

    public void Enqueue(Action action)
    {
        lock (m_Actions)
        {
            m_Actions.Enqueue(action);
        }
    }

    void Awake()
    {
        s_Instance = this;
    }

    void Update()
    {
        while (true)
        {
            Action action;
            lock (m_Actions)
            {
                if (m_Actions.Count == 0)
                {
                    return;
                }
                action = m_Actions.Dequeue();
            }
            action();
        }
    }
}
