/*
 * Shows edge-of-screen markers for guards, gold and the opened exit while they lie outside the
 * stage overlay. Message handlers add or drop tracked entities. Each Update does four things in
 * order: it converts the runner and every tracked entity to overlay coordinates, chooses which
 * off-screen targets get a marker, spawns or hides pooled markers to match that choice, and aims
 * each marker's pivot at its entity. Markers then pass through the grow and shrink animation
 * tables until they return to PrefabPool. InitializeIndicators must run before Update, because it
 * sets runner.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    using LodeRunner.Model;

    /// <summary>
    /// Off screen Indicator
    /// </summary>
    public class OffScreenIndicator : Module
    {
        [SceneObject("UIRoot/StagePanel/StageOverlay")]
        private UIWidget overlay;

        [SceneObject("2DRoot/Camera")]
        private Camera camera2D;

        private Runner runner;
        private Vector2 runnerPos;

        /// <summary>
        /// Every tracked target has an entry. Slot 0 holds the spawned marker root and is null
        /// while no marker is shown. Slot 1 holds the pivot that gets rotated.
        /// </summary>
        private Dictionary<EntityBase, Transform[]> indicators = new Dictionary<EntityBase, Transform[]>(); // 0:indicator 1:icon pivot
        /// <summary>
        /// Rebuilt every frame. It maps each chosen target to its clamped marker position.
        /// </summary>
        private Dictionary<EntityBase, Vector2> visibleIndicators = new Dictionary<EntityBase, Vector2>();
        /// <summary>
        /// Maps each transform to the Time.unscaledTime at which its animation started, so the
        /// animations ignore Time.timeScale.
        /// </summary>
        private Dictionary<Transform, float> showIndicatorAnims = new Dictionary<Transform, float>();
        private Dictionary<Transform, float> hideIndicatorAnims = new Dictionary<Transform, float>();
        /// <summary>
        /// Scratch list, so that finished animations can be removed after the dictionaries have
        /// been enumerated.
        /// </summary>
        private List<Transform> animCompleteList = new List<Transform>();

        public override void OnRegistered()
        {
            InitializeIndicators();
        }

        public override void OnUnregistering()
        {
            RemoveAllIndicators();
        }

        public override void Update()
        {
            // Must be set before UpdateVisibleIndicators, which sorts targets by their distance to
            // this point.
            runnerPos = ToUIPosition(runner.Pos);

            UpdateVisibleIndicators();
            foreach (var e in visibleIndicators.Keys)
                UpdateIndicator(e);

            UpdateAnimation();
        }

        [Handler]
        void Handler(StageDomain.Initialized msg)
        {
            // Clearing first keeps the re-add from hitting Dictionary.Add with a key that is
            // already present.
            RemoveAllIndicators();
            InitializeIndicators();
        }

        [Handler]
        void Handler(Stage.Finished msg)
        {
            RemoveAllIndicators();
        }

        [Handler]
        void Handler(Guard.Exiled msg)
        {
            RemoveIndicatorAt(msg.Guard);
        }

        [Handler]
        void Handler(Guard.Revived msg)
        {
            AddIndicatorAt(msg.Guard);
        }

        [Handler]
        void Handler(Judge.GoldCollected msg)
        {
            RemoveIndicatorAt(msg.Gold);
        }

        [Handler]
        void Handler(Judge.GoldCaptured msg)
        {
            RemoveIndicatorAt(msg.Gold);
        }

        [Handler]
        void Handler(Guard.GoldReleased msg)
        {
            AddIndicatorAt(msg.Gold);
        }

        [Handler]
        void Handler(Gold.Lost msg)
        {
            RemoveIndicatorAt(msg.Gold);
        }

        [Handler]
        void Handler(Exit.DoorOpened msg)
        {
            // The exit is tracked only from the moment its door opens.
            var exit = EntitySystem.GetInstance<Exit>();
            AddIndicatorAt(exit);
        }

        void InitializeIndicators()
        {
            // target of indicators : guard, gold, exit
            runner = EntitySystem.GetInstance<Runner>();

            var guards = EntitySystem.GetList<Guard>();
            if (guards != null)
            {
                foreach (var g in guards)
                    AddIndicatorAt(g);
            }
            var golds = EntitySystem.GetList<Gold>();
            if (golds != null)
            {
                foreach (var g in golds)
                    AddIndicatorAt(g);
            }
        }

        void UpdateVisibleIndicators()
        {
            visibleIndicators.Clear();
            int goldCount = 0;

            // Nearest targets come first, so the gold limit and the overlap check below both keep
            // closer targets over farther ones.
            var sortedIndicator = indicators.Keys.OrderBy(e => Vector2.Distance(GetUIPosition(e), runnerPos));
            foreach (var e in sortedIndicator)
            {
                var pos = GetUIPosition(e);
                if (e is Gold)
                {
                    // The count grows before the on-screen test, so gold already on screen also
                    // uses up the limit. For example, with a limit of 2 and the two nearest golds
                    // on screen, no gold marker is shown.
                    ++goldCount;
                    if (goldCount > StageOptions.MaxGoldIndicatorCount)
                        continue;
                }

                // inner pos
                if (pos.x > 0 && pos.x < overlay.width && pos.y > 0 && pos.y < overlay.height)
                    continue;

                // alreay on indicator
                pos.x = Mathf.Clamp(pos.x, 50f, (float)(overlay.width - 50));
                // Together with the x clamp, this keeps a marker 50 units inside every edge. On an
                // 800x600 overlay, the point (-30, 700) becomes (50, 550).
                pos.y = Mathf.Clamp(pos.y, 50f, (float)(overlay.height - 50));
                // A candidate that lands within 20 units of a marker already placed this frame is
                // dropped, so stacked markers collapse into one.
                bool overlap = false;
                foreach (var vi in visibleIndicators)
                {
                    if (Vector2.Distance(pos, vi.Value) < 20f)
                    {
                        overlap = true;
                        break;
                    }
                }
                if (overlap)
                    continue;

                visibleIndicators.Add(e, pos);
            }

            // Reconciles the slots with this frame's choice. Newly chosen targets get a marker,
            // and targets that are no longer chosen lose theirs.
            foreach (var i in indicators)
            {
                if (visibleIndicators.ContainsKey(i.Key))
                {
                    if (i.Value[0] == null)
                        SpawnIndicatorAt(i.Key);
                }
                else
                {
                    if (i.Value[0] != null)
                    {
                        // The old transform shrinks on its own. Nulling the slot means that if the
                        // target is chosen again later, a fresh marker is spawned for it.
                        hideIndicatorAnims.Add(i.Value[0], Time.unscaledTime);
                        i.Value[0] = null;
                    }
                }
            }
        }

        void AddIndicatorAt(EntityBase e)
        {
            // Dictionary.Add throws if the entity is already tracked. Both slots start null until
            // the target is chosen.
            indicators.Add(e, new Transform[2]);
        }

        void RemoveIndicatorAt(EntityBase e)
        {
            if (indicators.ContainsKey(e))
            {
                if (indicators[e][0] != null)
                {
                    // The marker is handed to the shrink animation instead of being despawned at
                    // once.
                    hideIndicatorAnims.Add(indicators[e][0], Time.unscaledTime);
                }
                indicators.Remove(e);
            }
        }

        void RemoveAllIndicators()
        {
            foreach (var i in indicators)
            {
                if (i.Value[0] != null)
                    PrefabPool.Despawn(i.Value[0], true);
            }
            indicators.Clear();
        }

        void SpawnIndicatorAt(EntityBase e)
        {
            var go = PrefabPool.Spawn("Indicator", overlay.cachedTransform);
            go.SetActive(true);

            var tr = go.transform;

            var pivot = tr.FindChild("Pivot");
            var gold = tr.FindChildByName("GoldSprite");
            var door = tr.FindChildByName("DoorSprite");
            var tile = tr.FindChildByName<Tk2DSpriteForExt>("TileSprite");

            if (e is Gold)
            {
                gold.SetActive(true);
                door.SetActive(false);
                tile.SetActive(false);
            }
            else if (e is Exit)
            {
                gold.SetActive(false);
                door.SetActive(true);
                tile.SetActive(false);
            }
            else
            {
                gold.SetActive(false);
                door.SetActive(false);
                tile.SetActive(true);

                UpdateSprite(e, tile);
            }

            // Both slots must be filled before UpdateIndicator reads them. visibleIndicators[e]
            // exists because this method runs only for chosen targets.
            indicators[e][0] = tr;
            indicators[e][1] = pivot;
            UpdateIndicator(e);

            // Starts at half size, matching the start value of the grow animation.
            tr.localScale = new Vector3(.5f, .5f, 1f);

            showIndicatorAnims.Add(tr, Time.unscaledTime);
        }

        void UpdateIndicator(EntityBase e)
        {
            var pos = GetUIPosition(e);
            var visiblePos = visibleIndicators[e];
            // Points from the marker toward the entity.
            var vec = pos - visiblePos;
            float angle = Vector3.Dot(Vector3.left, vec.normalized);
            angle = (angle + 1) / 2;
            // The dot product with left runs from -1 to 1 and is remapped to 0 to 1, then scaled
            // to degrees, with the sign taken from vec.y. An entity to the right gives 0, one to
            // the left gives 180, one straight above gives 90, and one straight below gives -90.
            float rotation = (vec.y < 0 ? -1 : 1) * angle * 180f;

            indicators[e][0].localPosition = visiblePos;
            indicators[e][1].localRotation = Quaternion.Euler(0, 0, rotation);
        }

        void UpdateAnimation()
        {
            animCompleteList.Clear();
            foreach (var s in showIndicatorAnims)
            {
                // Each animation lasts 0.2 seconds. After 0.1 seconds, t is 0.5.
                float t = Mathf.Clamp01((Time.unscaledTime - s.Value) / 0.2f);
                float scale = Mathf.Lerp(.5f, 1f, Easing.BackOut(t));
                s.Key.localScale = new Vector3(scale, scale, 1f);

                if (t >= 1f)
                    animCompleteList.Add(s.Key);
            }

            foreach (var c in animCompleteList)
            {
                // A hide requested while the marker was still growing restarts its clock now, so
                // the shrink runs its full 0.2 seconds from scale 1.
                if (hideIndicatorAnims.ContainsKey(c))
                    hideIndicatorAnims[c] = Time.unscaledTime;
                showIndicatorAnims.Remove(c);
            }
            animCompleteList.Clear();

            foreach (var h in hideIndicatorAnims)
            {
                // The shrink waits until the grow animation has finished.
                if (showIndicatorAnims.ContainsKey(h.Key))
                    continue;

                float t = Mathf.Clamp01((Time.unscaledTime - h.Value) / 0.2f);
                float scale = Mathf.Lerp(1f, 0f, Easing.CubicIn(t));
                h.Key.localScale = new Vector3(scale, scale, 1f);

                if (t >= 1f)
                    animCompleteList.Add(h.Key);
            }

            foreach (var c in animCompleteList)
            {
                // Only now does the marker go back to the pool, once it has shrunk to zero.
                PrefabPool.Despawn(c, true);
                hideIndicatorAnims.Remove(c);
            }
        }

        Vector3 ToUIPosition(Vector2 mapPos)
        {
            // The tile-center offset aims at the middle of the tile. Viewport coordinates are then
            // scaled to overlay units: a viewport point of (0.5, 1.2) on an 800x600 overlay gives
            // (400, 720), which lies off the top.
            var viewPortPos = camera2D.WorldToViewportPoint(Coordinates.MapToWorld(mapPos + Coordinates.TILE_CENTER_OFFSET, 0f));
            return new Vector3(overlay.width * viewPortPos.x, overlay.height * viewPortPos.y);
        }

        // convert the position of the character in the stage to the position of the UI overlay.
        Vector2 GetUIPosition(EntityBase e)
        {
            if (e is Guard)
            {
                var guard = e as Guard;
                return ToUIPosition(guard.Pos);
            }
            else if (e is Gold)
            {
                var gold = e as Gold;
                return ToUIPosition(gold.Pos.ToVector2());
            }
            else if (e is Exit)
            {
                var exit = e as Exit;
                return ToUIPosition(exit.Pos.ToVector2());
            }
            // Returning zero fails the strict inside test, so an unknown entity is treated as
            // off-screen and clamped to (50, 50).
            Debug.LogWarning("Unknown Entity: " + e);
            return Vector3.zero;
        }

        /// <summary>
        /// StageOverlay tk2dSprite UpdateSprite
        /// </summary>
        void UpdateSprite(EntityBase e, Tk2DSpriteForExt sprite)
        {
            var guard = e as Guard;
            if (guard != null)
            {
                // Picks the tile row whose PlayAttr equals the guard's character Id. If there is
                // no match, the sprite is left unchanged.
                var tileRow = DB.TileTable.Rows.Find(row => row.PlayAttr == guard.Character.Id);
                if (tileRow != null)
                    sprite.SetSprite(tileRow.TileName);
            }
        }
    }
}
