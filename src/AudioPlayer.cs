using UnityEngine;

/// <summary>
/// Plays the connector's sound effects.
/// </summary>
public class AudioPlayer : MonoBehaviour
{
    [SerializeField] private AudioSource _audioSource;
    [SerializeField] private AudioClip _readySound;

    public void PlayReadySound()
    {
        _audioSource.PlayOneShot(_readySound);
    }
}
