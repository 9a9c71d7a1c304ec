/*
 * Draws a closed outline with a LineRenderer: a circle of Radius around this object that bulges
 * toward a guide target, and that can ease back to a plain circle when ReturnToOrigin is set. Each
 * frame UpdateInternal follows the track target, works out a local control point and rewrites
 * every line position. UpdateNow lets callers run that step early, and the next Update then skips
 * its own run.
 */
using Melvezo;
using UnityEngine;

[ExecuteInEditMode]
public class GuideBubble : MonoBehaviour
{
    public Transform TrackTargetTr;
    public Transform GuideTargetTr;
    public AnimationCurve CurveNear;
    public AnimationCurve CurveFar;
    public float BlendFrom;
    public float BlendTo = 1f;
    public float Radius = 0.1f;
    public float PeakSize = 0.02f;
    public int PointCount = 120;
    public Vector3 OffsetForTrackTarget;
    public Vector3 OffsetForGuideTarget;
    public bool ReturnToOrigin;
    LineRenderer line;
    Vector3 controlPos;
    Vector3 returnToOriginVelocity;
    /// <summary>
    /// Set by UpdateNow so that the following Update skips exactly once.
    /// </summary>
    bool updated;

    public float Alpha
    {
        get { return line.endColor.a; }
        set { line.endColor = line.endColor.OverrideAlpha(value); }
    }

    [UnityHandler]
    void Awake()
    {
        line = GetComponent<LineRenderer>();
        line.colorGradient.mode = GradientMode.Fixed;    
        if (Application.isPlaying)
        {
            // In play mode the outline starts fully transparent; Alpha reads and writes only the
            // end color's alpha.
            Alpha = 0f;
            updated = false;
        }
    }

    [UnityHandler]
    void Update()
    {
        if (updated)
        {
            updated = false;
            return;
        }
        UpdateInternal();
    }

    public void UpdateNow()
    {
        UpdateInternal();
        updated = true;
    }

    void UpdateInternal()
    {
        if (TrackTargetTr)
        {
            transform.position = TrackTargetTr.position + OffsetForTrackTarget;
        }

        // Two extra slots hold the seam point at both ends of the loop.
        if (line.numPositions != PointCount + 2)
        {
            line.numPositions = PointCount + 2;
        }

        if (!ReturnToOrigin)
        {
            controlPos = GuideTargetTr ? transform.InverseTransformPoint(GuideTargetTr.position + OffsetForGuideTarget) : Vector3.zero;
        }
        else
        {
            // Eases the control point to the local origin with a 0.04 second smooth time, which
            // flattens the bulge.
            controlPos = Vector3.SmoothDamp(controlPos, Vector2.zero, ref returnToOriginVelocity, 0.04f, float.PositiveInfinity, Time.deltaTime);
        }

        // Update points
        float pointDegree = 360f / PointCount;
        // PointCount 120 gives one point every 3 degrees, stored at positions 1 to 120.
        for (var i = 0; i < PointCount; ++i)
        {
            var dir = Quaternion.Euler(0f, 0f, pointDegree * i) * Vector3.right;
            var pureCirclePoint = dir * Radius;

            // How far the control point reaches past the rim, plus PeakSize. Example: Radius 0.1
            // and PeakSize 0.02 with the control point 0.05 away give -0.03, so the circle stays
            // round; 0.3 away gives 0.22.
            var height = controlPos.magnitude - Radius + PeakSize;
            var disturbPoint = pureCirclePoint;
            if (height > 0f)
            {
                disturbPoint += controlPos.normalized * height;
                // The direction dot, clamped to 0..1, is fed to both curves, so points facing away
                // from the control point start from 0.
                var directionDot = Vector3.Dot(dir, controlPos.normalized);
                var blend = Mathf.Clamp01(directionDot);

                // CurveNear and CurveFar are mixed by a factor that Number.Proportion derives from
                // height, BlendFrom and BlendTo.
                var t = Number.Proportion(BlendFrom, height, BlendTo, 0f, 1f);
                blend = Mathf.Lerp(CurveNear.Evaluate(blend), CurveFar.Evaluate(blend), t);

                disturbPoint = Vector3.Lerp(pureCirclePoint, disturbPoint, blend);
                // Keeps every point at least Radius from the centre, so blending never dents the
                // circle inward.
                disturbPoint = disturbPoint.normalized * Mathf.Max(disturbPoint.magnitude, Radius);
            }

            line.SetPosition(i + 1, disturbPoint);
        }

        // Positions 0 and last both sit halfway between the first and last circle points, closing
        // the loop at a shared seam.
        var frontPoint = Vector3.Lerp(line.GetPosition(1), line.GetPosition(line.numPositions - 2), 0.5f);
        line.SetPosition(0, frontPoint);
        line.SetPosition(line.numPositions - 1, frontPoint);
    }
}
