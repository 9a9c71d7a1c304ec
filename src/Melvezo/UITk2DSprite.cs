/*
 * Draws a tk2d sprite as an NGUI widget. OnInit hooks the sprite's SpriteChanged event, switches
 * the sprite material to NGUI's Unlit/Transparent Colored shader, and turns off tk2d's own
 * MeshRenderer. OnFill then maps the sprite's vertices from its untrimmed bounds into the widget's
 * drawing dimensions and emits them as NGUI quads with matching UVs and colours. Each sprite
 * change marks the widget dirty and reapplies the shader. When the sprite collection changes, the
 * panel is asked to find a new draw call.
 */
using Melvezo;
using UnityEngine;
using System.Collections.Generic;

namespace Melvezo
{
    [RequireComponent(typeof(Tk2DSpriteForExt))]
    [AddComponentMenu("NGUI/UI/NGUI Tk2d Sprite")]
    public class UITk2DSprite : UIWidget
    {
        private Tk2DSpriteForExt tk2dSprite;
        private Shader nguiShader;
        private tk2dSpriteCollectionData collection;

        //---------------------

        // public overrides...

        public override Material material
        {
            get
            {
                // The material property returns null until a sprite with a current definition is
                // present.
                if (this.tk2dSprite == null || this.tk2dSprite.CurrentSprite == null)
                    return null;

                return this.tk2dSprite.CurrentSprite.material;
            }
        }

        //---------------------

        // implementation for tk2d

        private void Tk2DSpriteOnSpriteChanged(tk2dBaseSprite tk2DBaseSprite)
        {
            this.mChanged = true;
            ResetShader();
            CheckCollectionChanged(tk2DBaseSprite.Collection);
        }

        void OnDestroy()
        {
            if (this.tk2dSprite == null)
                return;

            // Detaches the handler that OnInit attached.
            this.tk2dSprite.SpriteChanged -= Tk2DSpriteOnSpriteChanged;
        }

        //---------------------

        // override widget..

        public override void OnFill(List<Vector3> verts, List<Vector2> uvs, List<Color> cols)
        {
            // RGB comes from the widget colour and alpha from finalAlpha.
            var colorForDraw = new Color(base.color.r, base.color.g, base.color.b, this.finalAlpha);
            var positions = tk2dSprite.CurrentSprite.positions;
            var bounds = tk2dSprite.GetUntrimmedBounds();
            var dim = drawingDimensions;

            var scaledPositions = new Vector3[positions.Length];

            for (int i = 0; i < scaledPositions.Length; i++)
            {
                scaledPositions[i] = new Vector3();
                // Each vertex is passed to Number.Proportion with the untrimmed bounds and the
                // matching drawingDimensions edges: x and z horizontally, y and w vertically.
                scaledPositions[i].x = Number.Proportion(bounds.min.x, positions[i].x, bounds.max.x, dim.x, dim.z);
                scaledPositions[i].y = Number.Proportion(bounds.min.y, positions[i].y, bounds.max.y, dim.y, dim.w);
            }

            // Each group of four vertices is emitted in the order 0,1,3,2, with one colour per
            // vertex, so the vertex count must be a multiple of four.
            for (int i = 0; i < scaledPositions.Length; i += 4)
            {
                verts.Add(scaledPositions[i]);
                verts.Add(scaledPositions[i + 1]);
                verts.Add(scaledPositions[i + 3]);
                verts.Add(scaledPositions[i + 2]);

                cols.Add(colorForDraw);
                cols.Add(colorForDraw);
                cols.Add(colorForDraw);
                cols.Add(colorForDraw);
            }

            var uv = tk2dSprite.CurrentSprite.uvs;

            // The UVs are reordered the same way as the positions, so each vertex keeps its own
            // UV.
            for (int i = 0; i < uv.Length; i += 4)
            {
                uvs.Add(uv[i]);
                uvs.Add(uv[i + 1]);
                uvs.Add(uv[i + 3]);
                uvs.Add(uv[i + 2]);
            }
        }

        //----------------------

        // widget does not have UI Shader..
        // we have three chioces..
        // 1. modified widget material with UI Shader : but it may be changed other widget uses the same material instance
        // 2. copy source material and replace with UI Shader. it has memory issue : so many UI have many material instances
        // 3. copy bypass : use tk2d rendering : so this not good...

        // I choose first one.

        //----------------------

        protected override void OnInit()
        {
            this.tk2dSprite = GetComponent<Tk2DSpriteForExt>();
            // The handler is removed again in OnDestroy.
            this.tk2dSprite.SpriteChanged += this.Tk2DSpriteOnSpriteChanged;
            this.collection = this.tk2dSprite.Collection;
            this.nguiShader = Shader.Find("Unlit/Transparent Colored");
            this.ResetShader();

            MeshRenderer tk2dMeshRenderer = GetComponent<MeshRenderer>();
            // set render to none for performance..
            tk2dMeshRenderer.enabled = false;

            base.OnInit();
        }

        private void ResetShader()
        {
            // Does nothing when there is no material or it already uses the NGUI shader. Otherwise
            // it changes the material in place.
            if (this.material == null || this.material.shader == this.nguiShader)
                return;

            this.material.shader = this.nguiShader;
        }

        private void CheckCollectionChanged(tk2dSpriteCollectionData newCollection)
        {
            // The material comes from the collection, so only a collection change needs the panel
            // to reassign this widget's draw call.
            if (this.collection == newCollection)
                return;

            this.collection = newCollection;
            this.panel.FindDrawCall(this);
        }
    }
}
