/*
 * Drives a full-screen 2D light quad from the stage's LightEnvRow. Setup finds the row, makes a
 * private copy of a directional or point light material with a gradient texture, copies the row
 * into LightEnvOptions, and pushes those values to shader properties through SetLightParams. A
 * Watcher change to any LightEnvOptions light value pushes every property again, so edits show up
 * live. The row's DarkColor is kept and applied to effects reported by SpineAssistant.
 */
using UnityEngine;
using Melvezo;
using LodeRunner.Model;
using DG.Tweening;

namespace LodeRunner
{
    public class LightEnv : EntityBase
    {
        public LightEnvRow Row;

        public Color DarkColor;

        float screenRatio;

        [PrefabPool("Quad#1", "2DRoot/Camera")]
        Transform lightTr;

        Material lightMat;
        /// <summary>
        /// True when the row's LightRadius is exactly 0. It selects the directional material in
        /// PrepareLight and the directional branch in SetLightParams.
        /// </summary>
        bool dirLight;

        public LightEnv()
        {
        }

        public void Setup(int stageNumber)
        {
            BeginSetup();

            screenRatio = (float)Screen.width / Screen.height;

            var sr = DB.FindStage(stageNumber);
            Row = DB.LightEnvTable.Find(sr.LightEnv);
            if (Row == null)
            {
                Debug.LogError("LightEnv.Setup(): Can't find LightEnvRow: " + sr.LightEnv);
                RevokeSetup();
                return;
            }
            // PrepareLight must run before SetLight, because SetLightParams reads lightMat and
            // dirLight and does nothing while lightMat is null.
            PrepareLight(Row);
            SetLight();
            DarkColor = ColorEx.FromARGB(Row.DarkColor);

            EndSetup();
        }

        protected override void OnCleanup()
        {
            // The material instance made in PrepareLight is passed by ref so the field is handled
            // together with the entity's cleanup.
            Smart.Cleanup(ref lightMat);
        }

        public override void Update()
        {
        }

        [Handler("LightEnvOptions.LightX")]
        void Handler_LightEnvOptions_LightX(Watcher.FloatChanged msg)
        {
            SetLightParams();
        }

        [Handler("LightEnvOptions.LightY")]
        void Handler_LightEnvBgOptions_LightY(Watcher.FloatChanged msg)
        {
            SetLightParams();
        }
        [Handler("LightEnvOptions.LightXYRatio")]
        void Handler_LightEnvBgOptions_LightXYRatio(Watcher.FloatChanged msg)
        {
            SetLightParams();
        }
        [Handler("LightEnvOptions.LightRadius")]
        void Handler_LightEnvBgOptions_LightRadius(Watcher.FloatChanged msg)
        {
            SetLightParams();
        }
        [Handler("LightEnvOptions.LightToX")]
        void Handler_LightEnvBgOptions_LightToX(Watcher.FloatChanged msg)
        {
            SetLightParams();
        }
        [Handler("LightEnvOptions.LightToY")]
        void Handler_LightEnvBgOptions_LightToY(Watcher.FloatChanged msg)
        {
            SetLightParams();
        }

        [Melvezo.Handler]
        void Handler(SpineAssistant.FXHappened msg)
        {
            // Tints the materials under the spawned effect with the stage's dark colour.
            msg.Fx.SetSharedMaterialPropertyRecursive("_Color", DarkColor);
        }

        void PrepareLight(LightEnvRow row)
        {
            string gradientFile = "LightGradient_" + row.LightTex;
            Texture gradientTex = Resources.Load<Texture>(gradientFile);
            // On a missing gradient, lightMat stays null and the quad is never activated, so later
            // SetLightParams calls return at once.
            if (gradientTex == null)
            {
                Debug.LogError("Background.PrepareLight(): Can't find the Gradation Texture: " + gradientFile);
                return;
            }
            dirLight = row.LightRadius == 0f;
            
            lightTr.SetActive(true);
			lightTr.name = dirLight ? "FsDirectionalLight" : "FsPointLight";
            lightTr.gameObject.SetLayer("2D", true);
            lightTr.MakeDefault();
            lightTr.SetPositionZ(-7f);
            var mat = Resources.Load<Material>(dirLight ? "Mat_FsDirectionalLight" : "Mat_FsPointLight");
            // new Material copies the loaded asset, so the texture and parameters set below change
            // only this instance and not the shared resource.
            lightMat = new Material(mat);
            lightMat.SetTexture("_GradientTex", gradientTex);

            var r = lightTr.GetComponent<Renderer>();
            r.sortingLayerName = "MainLight";
			r.material = lightMat;
        }

        /// <summary>
        /// Seeds the watched LightEnvOptions variables with the row's values, under the same names
        /// the handlers above listen to. LightEllipse feeds LightXYRatio.
        /// </summary>
        void MapDevVariable(LightEnvRow row)
        {
            //! LightEnvOptions 초기화
            Melvezo.GameSystem.Watcher.EditVariable("LightEnvOptions.LightX", row.LightX);
            Melvezo.GameSystem.Watcher.EditVariable("LightEnvOptions.LightY", row.LightY);
            Melvezo.GameSystem.Watcher.EditVariable("LightEnvOptions.LightXYRatio", row.LightEllipse);
            Melvezo.GameSystem.Watcher.EditVariable("LightEnvOptions.LightRadius", row.LightRadius);
            Melvezo.GameSystem.Watcher.EditVariable("LightEnvOptions.LightToX", row.LightToX);
            Melvezo.GameSystem.Watcher.EditVariable("LightEnvOptions.LightToY", row.LightToY);
        }

        void SetLightParams()
        {
            if (lightMat == null)
            {
                return;
            }

            
            if (dirLight)
            {
                Vector2 fromPos = new Vector2(LightEnvOptions.LightX, LightEnvOptions.LightY);
				Vector2 toPos = new Vector2(LightEnvOptions.LightToX, LightEnvOptions.LightToY);
                // From (0,0) to (3,4) gives direction (0.6,0.8) and _RcpDist 0.2.
                Vector2 dir = (toPos - fromPos).normalized;

                Vector4 param = new Vector4(fromPos.x, fromPos.y, dir.x, dir.y);
                lightMat.SetVector("_Direction", param);
                lightMat.SetFloat("_Ratio", screenRatio);
                lightMat.SetFloat("_RcpDist", 1f / (fromPos - toPos).magnitude);
            }
            else
            {
                Vector4 param = new Vector4(LightEnvOptions.LightX, LightEnvOptions.LightY, 0f, 0f);
                // Example: with ratio 2, LightX 0.8 becomes 0.4 and a screenRatio of 1.778 becomes
                // 0.889. A radius of 0.5 gives _RcpRadiusSqr 4.
                param.x /= LightEnvOptions.LightXYRatio;
                lightMat.SetVector("_LightPos", param);
                lightMat.SetFloat("_Ratio", screenRatio / LightEnvOptions.LightXYRatio);
                float r = LightEnvOptions.LightRadius;
                lightMat.SetFloat("_RcpRadiusSqr", 1f / (r * r));
            }

            lightMat.SetFloat("_vCoord", LightEnvOptions.VCoord);
        }

        /// <summary>
        /// 0.03125 is 1/32 and 0.015625 is half of that, so VCoord lands on the centre of the
        /// chosen gradient row counted from the top. TextureIndex 0 gives 0.984375 and 31 gives
        /// 0.015625.
        /// </summary>
        void SetLight()
        {
            LightEnvOptions.LightX = Row.LightX;
            LightEnvOptions.LightY = Row.LightY;
            LightEnvOptions.LightXYRatio = Row.LightEllipse;
            LightEnvOptions.LightRadius = Row.LightRadius;
            LightEnvOptions.LightToX = Row.LightToX;
            LightEnvOptions.LightToY = Row.LightToY;

            //! gradient 텍스쳐가 32개고 0, 1번부터 내려가서 31. 
            LightEnvOptions.VCoord = 1f - (0.03125f * Row.TextureIndex + 0.015625f);
            SetLightParams();
        }
    }
}
