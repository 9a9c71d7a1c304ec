/*
 * Each frame, moves the main camera up or down by one unit per second while the Up or Down arrow
 * is held. Holding both keys cancels the movement.
 */
using UnityEngine;

/// <summary>
/// SelvirenDevModule 보조
/// </summary>
public class SelvirenDevComponent : MonoBehaviour
{
    void Update()
    {
        Camera camera = Camera.main;
        Transform cameraTr = camera.transform;

        if (Input.GetKey(KeyCode.UpArrow) == true)
            cameraTr.localPosition = cameraTr.localPosition + (Vector3.up * Time.deltaTime);

        if (Input.GetKey(KeyCode.DownArrow) == true)
            cameraTr.localPosition = cameraTr.localPosition - (Vector3.up * Time.deltaTime);
    }
}
