/*
 * Spins this object about its local Y axis every frame, after other updates, with the direction
 * set by Dir.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem.HID;

public class WEPovProp : MonoBehaviour
{
    private void LateUpdate()
    {
        // The angle is rebuilt from scratch each frame as 37 degrees per second plus a new random
        // 0–120 offset; at 2 s with Dir 1 that is 74–194 degrees.
        base.transform.localRotation = Quaternion.Euler(0f, this.Dir * (Time.time * 37f + UnityEngine.Random.Range(0f, 120f)), 0f);
    }

    /// <summary>
    /// A value of -1 negates the whole angle, reversing the spin; 0 holds the rotation at zero.
    /// </summary>
    public int Dir = 1;
}
