using UnityEngine;
using DordaLin;

/// <summary>The views from inside a vehicle for a player who plays in first person: the driver
/// looks out of his cab, and a gunner looks along his gun. In third person the follow camera
/// (WECarCam) keeps the camera instead.</summary>
public static class WEVehView
{
    /// <summary>
    /// Frame in which a view from inside last held the camera.
    /// </summary>
    static int lastFrame = -10;
    static float lookYaw, lookPitch, lastLook = -10f;
    static WECar lookFor;

    /// <summary>True while a view from inside a vehicle holds the camera (this frame or the last).</summary>
    public static bool Active { get { return Time.frameCount - lastFrame <= 1; } }

    static bool FirstPerson { get { return WEBattle.Instance && WEBattle.Instance.FirstPerson; } }

    /// <summary>The driver's cab: the eye at the driver's head, turned by the mouse within the
    /// windows, and settling back ahead once the mouse has been still for two seconds. False, and
    /// the camera untouched, for any other seat, a wreck or a third-person player.</summary>
    public static bool Drive(Camera cam, WECar car, int seat)
    {
        if (!cam || !car || seat != WEVehicle.Driver || car.Wrecked || !FirstPerson) { lookFor = null; return false; }
        if (lookFor != car) { lookFor = car; lookYaw = lookPitch = 0f; }
        float sens = WEPrefs.Sensitivity * 0.8f;
        float dx = WETouch.GetAxis("Mouse X") * sens;
        float dy = WETouch.GetAxis("Mouse Y") * sens * (WEPrefs.InvertY ? -1f : 1f);
        if (Mathf.Abs(dx) + Mathf.Abs(dy) > 0.01f) lastLook = Time.unscaledTime;
        // Head turns reach 120 degrees either side, and 35 down to 30 up.
        lookYaw = Mathf.Clamp(lookYaw + dx, -120f, 120f);
        lookPitch = Mathf.Clamp(lookPitch - dy, -30f, 35f);
        if (Time.unscaledTime - lastLook > 2f)
        {
            float back = 1f - Mathf.Exp(-Time.deltaTime * 2.2f);
            lookYaw = Mathf.Lerp(lookYaw, 0f, back);
            lookPitch = Mathf.Lerp(lookPitch, 0f, back);
        }
        Transform t = car.transform;
        // The head is 0.72 m over the seat, a little ahead of the back rest.
        cam.transform.position = t.TransformPoint(car.DriverSeatLocal + new Vector3(0f, 0.72f, 0.05f));
        cam.transform.rotation = t.rotation * Quaternion.Euler(lookPitch, lookYaw, 0f);
        cam.fieldOfView = WEBodycam.Fov(WEPrefs.FieldOfView, 0f);
        if (cam.nearClipPlane > 0.03f) cam.nearClipPlane = 0.03f;
        WEBodycam.VehicleLens(cam.transform, true);
        lastFrame = Time.frameCount;
        return true;
    }

    /// <summary>Does the gunner in this seat look along his gun from his own eye? Only a
    /// first-person player at an armed vehicle's gun seat.</summary>
    public static bool GunnerFirstPerson(WECar car, int seat)
    {
        if (!car || !car.Armed || seat != WECar.GunnerSeat || !FirstPerson) return false;
        lastFrame = Time.frameCount;
        return true;
    }
}
