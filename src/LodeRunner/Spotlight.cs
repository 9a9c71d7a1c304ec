/*
 * Lights a circle around the runner by pushing shader parameters to two materials: the spotlight
 * tileset material and material instance 0 of the StageSprites collection. OnSetup reads the
 * stage's LightEnv row for the inner and outer colours and takes the radii from LightEnvOptions.
 * Each Update then sends the colours, squared radii and the runner's world position to both
 * materials. Watched option changes to the radii are copied into the fields.
 */
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // Spotlight
    // ステージが暗いときにランナーに照明をつける
    //--------------------------------------------------------------------------

    public class Spotlight : ResettableEntity<int>
    {
        public float InnerRadius;
        public float OuterRadius;
        public Color InnerColor;
        public Color OuterColor;

        [Injection]
        private Runner runner;

        private Material tilesetMat;

        private Material spriteMat;

        public Spotlight()
        {
        }

        /// @name Implementation of ResettableEntity
        //@{
        protected override bool OnSetup(int stageNumber)
        {
            // FindStage's result is used without a null check, so the stage number must exist. A
            // LightEnv type with no table row logs an error and fails setup.
            var stage = Model.DB.FindStage(stageNumber);
            var lightEnv = Model.DB.LightEnvTable.Find(stage.LightEnv);
            if (lightEnv == null) {
                Debug.LogError("Spotlight.Setup(): Can't find LightEnv.Type: " + stage.LightEnv);
                return false;
            }
            tilesetMat = MaterialEx.LoadPathManaged("Mat_SpotlightTile", "Tileset");
            var sprites = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("StageSprites");
            // Only the first material instance of the sprite collection gets the spotlight
            // parameters.
            spriteMat = sprites.materialInsts[0];
            InnerRadius = Model.LightEnvOptions.SpotlightInnerRadius;
            OuterRadius = Model.LightEnvOptions.SpotlightOuterRadius;
            InnerColor = ColorEx.FromARGB(lightEnv.SpotlightInnerColor);
            OuterColor = ColorEx.FromARGB(lightEnv.SpotlightOuterColor);
            return true;
        }

        protected override void OnCleanup()
        {
        }

        public override void Update()
        {
            Apply(tilesetMat);
            Apply(spriteMat);
        }

        public void Apply(Material mat)
        {
            mat.SetColor("_InnerColor", InnerColor);
            mat.SetColor("_OuterColor", OuterColor);

            // Each radius is scaled by 0.48 and then squared before upload. For example,
            // InnerRadius 2 becomes 0.96 and is sent as 0.9216.
            float innerRadius = 0.48f * InnerRadius;
            float outerRadius = 0.48f * OuterRadius;
            
            mat.SetFloat("_InnerRadiusSqr", innerRadius * innerRadius);
            mat.SetFloat("_OuterRadiusSqr", outerRadius * outerRadius);

            // The light is centred on the runner's tile centre, the same point SoundListener uses.
            Vector3 runnerLocalPos = Coordinates.MapToWorld(runner.Pos + Coordinates.TILE_CENTER_OFFSET, 0);
            mat.SetVector("_LightPos", runnerLocalPos);
        }

        //@}

        /// @name Handler of message
        //@{
        [Handler("LightEnvOptions.SpotlightInnerRadius")]
        private void Handler_SpotlightInnerRadius(Watcher.FloatChanged msg)
        {
            // Apply reads the fields every frame, so a changed radius takes effect on the next
            // Update.
            InnerRadius = msg.Value;
        }

        [Handler("LightEnvOptions.SpotlightOuterRadius")]
        private void Handler_SpotlightOuterRadius(Watcher.FloatChanged msg)
        {
            OuterRadius = msg.Value;
        }
        //@}
    }
}
