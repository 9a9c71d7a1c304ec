/*
 * Shakes the camera when the runner lands after a fall of three or more tiles, or when a guard
 * explodes within a set distance of the runner. On setup it reuses or adds a CameraShake component
 * on the scene camera and aims it at that camera, and cleanup drops that reference. Every
 * frequency, power and duration value comes from StageOptions, with a separate set for each event.
 */
using Melvezo;
using Melvezo.ECS;
using UnityEngine;
using LodeRunner;
using LodeRunner.Model;
using LodeRunner.Common;

public class CameraShakeController : ResettableEntity
{
    [SceneObject("2DRoot/Camera")]
    Camera camera;

    [Injection]
    Runner runner;

    [Injection]
    OccupancyMap occupancyMap;

    CameraShake cameraShake;

    public CameraShakeController()
    {
    }

    protected override bool OnSetup()
    {
        // The shake component lives on the same camera it moves. Setup fails when no component
        // could be obtained.
        cameraShake = camera.GetOrAddComponent<CameraShake>();

        cameraShake.SetTargetCamera(camera);

        return cameraShake != null;
    }

    protected override void OnCleanup()
    {
        cameraShake = null;
    }

    [Handler]
    void Handler(Runner.Landed msg)
    {
        // The fall distance is measured again from the position where the fall began. A fall of
        // two tiles or fewer gives no shake.
        int fallDistance = occupancyMap.GetFallDistance(msg.FallingPos, runner.MoveAspect, false);
        if (fallDistance >= 3)
            cameraShake.Shake(new Vector3(StageOptions.CameraShakeFrequencyXRunnerLanded, StageOptions.CameraShakeFrequencyYRunnerLanded, StageOptions.CameraShakeFrequencyZRunnerLanded), new Vector3(StageOptions.CameraShakePowerXRunnerLanded, StageOptions.CameraShakePowerYRunnerLanded, StageOptions.CameraShakePowerZRunnerLanded), StageOptions.CameraShakeDurationRunnerLanded);
    }

    [Handler]
    void Handler(Guard.Boomed msg)
    {
        // The runner's position is compared with the guard's tile position. A guard farther away
        // than CameraShakeAffectedDistance causes no shake, while one exactly at that distance
        // still does.
        if (Vector2.Distance(runner.Pos, msg.Guard.TilePos.ToVector2()) > StageOptions.CameraShakeAffectedDistance)
            return;

        cameraShake.Shake(new Vector3(StageOptions.CameraShakeFrequencyXGuardBoomed, StageOptions.CameraShakeFrequencyYGuardBoomed, StageOptions.CameraShakeFrequencyZGuardBoomed), new Vector3(StageOptions.CameraShakePowerXGuardBoomed, StageOptions.CameraShakePowerYGuardBoomed, StageOptions.CameraShakePowerZGuardBoomed), StageOptions.CameraShakeDurationGuardBoomed);
    }
}
