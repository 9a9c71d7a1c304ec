using UnityEngine;
using Melvezo;
using ParticlePlayground;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // Background
    //
    // Stage backdrop effects from the stage's LightEnv row: the weather effect
    // (LightEnvRow.WeatherFX) plays in front of the stage at WEATHER_DEPTH and
    // follows the camera.
    //--------------------------------------------------------------------------

    public class Background : ResettableEntity<int>
    {
        [SceneObject("2DRoot/Camera")]
        private Camera camera;

        private PlaygroundParticlesC weatherFx;

        public Background()
        {
        }

        /// @name Implementation of ResettableEntity
        //@{
        protected override bool OnSetup(int stageNumber)
        {
            var stage = Model.DB.FindStage(stageNumber);
            var lightEnv = Model.DB.LightEnvTable.Find(stage.LightEnv);
            if (lightEnv == null) {
                Debug.LogError("Background.Setup(): Can't find LightEnv.Type: " + stage.LightEnv);
                return false;
            }

            // A stage without weather has an empty WeatherFX.
            if (!lightEnv.WeatherFX.IsNullOrEmpty()) {
                weatherFx = PlaygroundEx.Play(lightEnv.WeatherFX, GetWeatherPos());
            }
            return true;
        }

        protected override void OnCleanup()
        {
            PlaygroundEx.Stop(ref weatherFx);
        }

        public override void Update()
        {
            if (weatherFx == null) return;
            weatherFx.transform.position = GetWeatherPos();
        }
        //@}

        Vector3 GetWeatherPos()
        {
            Vector3 camPos = camera.transform.position;
            return new Vector3(camPos.x, camPos.y, Coordinates.WEATHER_DEPTH);
        }
    }
}
