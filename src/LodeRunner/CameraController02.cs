/*
 * Turns touch drags, pinches and mouse scrolls into camera position and zoom for a map view. The
 * input handlers only record state: a control position for dragging, a control zoom for pinching,
 * a target zoom for scrolling, and flags for which mode is in effect. Each frame, Update applies
 * that state to the camera. It eases overshoot past the allowed area into a short spring band,
 * then smooth-damps the camera back once all touches are released. Camera position and linear zoom
 * are shared with cameraController01, which gets MeasureUpdate after each is written. OnSetup must
 * run before Update because it fills the zoom ranges.
 */
namespace LodeRunner
{
	using UnityEngine;
	using LodeRunner.Model;
    using Dest.Math;    

	[Melvezo.EntityListing(typeof(CameraController))]
	public class CameraController02 : CameraController
	{
		[Melvezo.SceneObject("2DRoot/Camera")] tk2dCamera	camera;
		[Melvezo.Injection]	CameraController01	cameraController01	= null;
		
		/// <summary>
		/// World-unit rectangles rebuilt by UpdateRect: limitRect bounds the camera centre,
		/// controlRect bounds the raw drag value, and springRect bounds how far the camera may
		/// overshoot.
		/// </summary>
		Melvezo.RectF	mapRect	= new Melvezo.RectF();
		Melvezo.RectF	viewRect= new Melvezo.RectF();
		Melvezo.RectF	controlRect		= new Melvezo.RectF();
		Melvezo.RectF	limitRect	= new Melvezo.RectF();
		Melvezo.RectF	springRect	= new Melvezo.RectF();
		
		Vector2		touchPos;
		bool		isPinching	= false;
		float		pinchDistance = 0.0f;
		
		bool		alignCamera	= false;
		Vector2		controlPos;

		/// <summary>
		/// With the values set in OnSetup, the over bounds equal the limit bounds. Pinching into
		/// the extra 0.8 of control range therefore holds zoom at the limit, and it stays there
		/// until the control value comes back inside the limits.
		/// </summary>
		float		zoomControl = 0.0f;
		float		zoomControlMin	= 0.0f;
		float		zoomControlMax	= 0.0f;
		float		zoomLimitMin	= 0.0f;
		float		zoomLimitMax	= 0.0f;
		float		zoomOverMin		= 0.0f;
		float		zoomOverMax		= 0.0f;
		
		bool		zoomToTarget= false;
		float		targetZoom 	= 0.0f;
		
		Vector3		moveVelocity	= new Vector3();
		float		zoomVelocity	= 0.0f;
		
		bool		isDragging	= false;
		//--------------------------------------------------------------------------------
		public override bool Active
		{
			get	{ return base.Active; }
			// Only a real change is acted on, so setting the same value twice does not reset the
			// zoom target; turning on starts an eased zoom to the touch-control zoom.
			set	
			{
				if( base.Active == value )
					return;
				
				base.Active	= value;
				if( value )
					SetTargetZoom( CameraOptions.ZoomForTouchControl );
			}
		}
		//--------------------------------------------------------------------------------
		protected override bool OnSetup()
        {
			// map rect setting
			{
                // ※編集ミス防止のため、mapSizeの計算式は float にします
				mapRect.Size	= (Melvezo.PointF)(cameraController01.MapPixelSize * (100.0f / 10000.0f));
				// A negative y centre puts the map to the right of and below the origin.
				mapRect.Center	= new Melvezo.PointF(mapRect.Size.x,-mapRect.Size.y) / 2.0f;
			}
			
			// zoom control range
			{
				zoomControlMin	= cameraController01.adjustedStartZoom - 0.8f;
				zoomControlMax	= cameraController01.adjustedZoom + 0.8f;
				zoomLimitMin	= cameraController01.adjustedStartZoom;
				zoomLimitMax	= cameraController01.adjustedZoom + 0.1f;
				zoomOverMin		= cameraController01.adjustedStartZoom;
				zoomOverMax		= cameraController01.adjustedZoom + 0.1f;
			}
			
			return true;
		}
		
		public override void Update()
		{
			if( !Active )
				return;

			UpdateRect();
			
			// position
			if( alignCamera )
			{
				// align camera
				Vector3 alignedPos = new Vector3();
				alignedPos.x	= Mathf.Clamp( camera.transform.localPosition.x, limitRect.Left, limitRect.Right );
				alignedPos.y	= Mathf.Clamp( camera.transform.localPosition.y, limitRect.Top, limitRect.Bottom );
				alignedPos.z	= camera.transform.localPosition.z;

				// Unscaled time keeps the return-to-bounds animation running when the game's time
				// scale is changed.
				camera.transform.localPosition = Vector3.SmoothDamp( camera.transform.localPosition, alignedPos, ref moveVelocity, 0.02f, float.PositiveInfinity, Time.unscaledDeltaTime );
			}
			else if( isDragging )
			{
				Melvezo.TransformExtMethod.SetLocalPositionXY( camera.transform, ToCameraPos(controlPos) );
			}
			
			// The position is published and measured before the zoom changes, then measured again
			// after, so the second measurement reflects the new zoom.
			cameraController01.CameraPos	= camera.transform.localPosition;
			cameraController01.MeasureUpdate();
			
			// zoom
			if( isPinching )
			{
				cameraController01.LinearZoom	= LimitSpringEase(zoomControl,zoomControlMin,zoomControlMax,zoomLimitMin,zoomLimitMax,zoomOverMin,zoomOverMax);
			}
			else
			{
				// Outside a pinch, a scroll target wins; otherwise the current zoom is pulled back
				// inside the limits, so that pinch overshoot eases away.
				float	adjzoom	= zoomToTarget? targetZoom: Mathf.Clamp(cameraController01.LinearZoom,zoomLimitMin,zoomLimitMax);
				cameraController01.LinearZoom	= Mathf.SmoothDamp( cameraController01.LinearZoom, adjzoom, ref zoomVelocity, 0.05f, float.PositiveInfinity, Time.unscaledDeltaTime );
			}
			
			camera.ZoomFactor		= Melvezo.Number.LinearToExponential( 0.33f, 3.0f, cameraController01.LinearZoom );
			
			cameraController01.MeasureUpdate();
			
			// update value
			UpdateTouchPos();
		}
		
		protected override void OnCleanup()
		{
		}
		//--------------------------------------------------------------------------------
		[Melvezo.Handler("ScreenPanel/ScreenWidget")]
		void Handler_ScreenWidget( Melvezo.UIAssistant.Pressed msg )
		{
			// Two or more touches start a pinch. zoomControl is recovered by the inverse ease so
			// the zoom does not jump when the pinch begins.
			isPinching	= Input.touchCount > 1;
			if( isPinching )
			{
				zoomControl		= InverseLimitSpringEase(cameraController01.LinearZoom,zoomControlMin,zoomControlMax,zoomLimitMin,zoomLimitMax,zoomOverMin,zoomOverMax);
				pinchDistance	= Vector2.Distance( Input.GetTouch(0).position, Input.GetTouch(1).position );

				isDragging	= false;
				
				zoomToTarget	= false;
			}
			else
			{
				UpdateRect();
				UpdateTouchPos();
				// Starting the control position from the camera's current spot, which may sit in
				// the spring band, lets a new drag continue without a jump.
				controlPos	= ToControlPos(cameraController01.CameraPos);
			}

			alignCamera	= false;
		}
		
		[Melvezo.Handler("ScreenPanel/ScreenWidget")]
		void Handler_ScreenWidget( Melvezo.UIAssistant.Dragged msg )
		{
			if( isPinching )
			{
				if( Input.touchCount > 1 )
				{
					float	distance	= Vector2.Distance( Input.GetTouch(0).position, Input.GetTouch(1).position );
					// Finger distance is in screen pixels; spreading the fingers by 100 pixels
					// adds 0.1 to zoomControl.
					float	delta		= distance - pinchDistance;
					pinchDistance	= distance;
					zoomControl	= Mathf.Clamp( zoomControl + delta * 0.001f, zoomControlMin, zoomControlMax );
				}
			}
			else
			{
				Vector2		nowTouchPos	= Coordinates.UIToWorld( camera.ScreenCamera, UICamera.lastEventPosition ).ToVector2XY();
				// Previous minus current makes the map follow the finger: a finger moving right by
				// 1 unit lowers controlPos.x by 1. touchPos is refreshed at the end of Update, not
				// here.
				Vector2		delta		= touchPos - nowTouchPos;
				
				controlPos	+= delta;
				controlPos.x = Mathf.Clamp( controlPos.x, controlRect.Left, controlRect.Right );
				controlPos.y = Mathf.Clamp( controlPos.y, controlRect.Top, controlRect.Bottom );
				
				isDragging	= true;
			}
		}
		
		[Melvezo.Handler("ScreenPanel/ScreenWidget")]
		void Handler_ScreenWidget( Melvezo.UIAssistant.Released msg )
		{
			// Lifting one finger of a pinch leaves an active touch, so pinching continues, but
			// Dragged then skips zooming because fewer than two touches remain.
			int	validTouchCount	= GetValidTouchCount();
			if( validTouchCount == 0 )
			{
				isPinching	= false;
				alignCamera	= true;
				
				isDragging	= false;
			}
		}
		
		[Melvezo.Handler("ScreenPanel/ScreenWidget")]
		void Handler_ScreenWidget( Melvezo.UIAssistant.Scrolled msg )
		{
			if( !Active )
				return;
				
			// Each scroll unit changes linear zoom by 0.2, kept inside the limits.
			targetZoom	= Mathf.Clamp( cameraController01.LinearZoom + msg.Delta*0.2f, zoomLimitMin, zoomLimitMax );
			zoomToTarget	= true;
		}
		//--------------------------------------------------------------------------------
		void UpdateRect()
		{
			// Pixel sizes become world units at 0.01 per pixel.
			viewRect.Size			= (Melvezo.PointF)(cameraController01.ViewPixelSize * (100.0f / 10000.0f));
			viewRect.Center			= (Melvezo.PointF)cameraController01.CameraPos;
			
			limitRect.Left			= cameraController01.EntireAreaRect.Left * 0.01f;
			limitRect.Right			= cameraController01.EntireAreaRect.Right * 0.01f;
			limitRect.Top			= cameraController01.EntireAreaRect.Top * 0.01f;
			limitRect.Bottom		= cameraController01.EntireAreaRect.Bottom * 0.01f;
			var	limitRectCenter		= limitRect.Center;
			// Shrinking by the view size around the same centre keeps the whole view inside the
			// area. For example, an area 20 wide with a view 8 wide leaves a centre range 12 wide.
			limitRect.Size			-= viewRect.Size;
			limitRect.Center		= limitRectCenter;
			
			springRect.Size			= mapRect.Size;
			springRect.Center		= mapRect.Center;
			// With the next line this leaves map plus twice the view: map 20 and view 8 give a
			// control width of 36.
			controlRect.Size		= mapRect.Size+viewRect.Size*3.0f;
			controlRect.Size		-= viewRect.Size;	// mapRect와 limitRect이 동일하므로 여백을 두지 않도록 제거해주어야 합니다.
			controlRect.Center		= mapRect.Center;
		}
		
		void UpdateTouchPos()
		{
			touchPos		= Coordinates.UIToWorld( camera.ScreenCamera, UICamera.lastEventPosition );
		}
		
		Vector3 ToCameraPos( Vector3 fromPos )
		{
			var	ret	= fromPos;
			// z passes through unchanged; x and y are eased independently.
			ret.x	= LimitSpringEase( fromPos.x, controlRect.Left, controlRect.Right, limitRect.Left, limitRect.Right, springRect.Left, springRect.Right );
			ret.y	= LimitSpringEase( fromPos.y, controlRect.Top, controlRect.Bottom, limitRect.Top, limitRect.Bottom, springRect.Top, springRect.Bottom );
			return ret;
		}
		
		Vector3 ToControlPos( Vector3 fromPos )
		{
			var	ret	= fromPos;
			ret.x	= InverseLimitSpringEase( fromPos.x, controlRect.Left, controlRect.Right, limitRect.Left, limitRect.Right, springRect.Left, springRect.Right );
			ret.y	= InverseLimitSpringEase( fromPos.y, controlRect.Top, controlRect.Bottom, limitRect.Top, limitRect.Bottom, springRect.Top, springRect.Bottom );
			return ret;
		}
		
		/// <summary>
		/// Values inside the limits pass unchanged. Past a limit, the overshoot fraction is bent by
		/// a quarter sine into the spring band. For example, with limitMax 10, controlMax 18,
		/// springMax 12 and value 14, the fraction is 0.5, sin gives 0.707, and the result is
		/// 11.41.
		/// </summary>
		float LimitSpringEase( float value, float controlMin, float controlMax, float limitMin, float limitMax, float springMin, float springMax )
		{
			value	= Mathf.Clamp( value, controlMin, controlMax );
		
			if( value < limitMin )
			{
				float	proportion	= 1.0f - Melvezo.Number.Proportion(controlMin,value,limitMin,0.0f,1.0f);
				float	proportion2	= Mathf.Sin(proportion*Mathf.PI/2.0f);
				return Melvezo.Number.Proportion( 0.0f, proportion2, 1.0f, limitMin, springMin );
			}
			else if( value > limitMax )
			{
				float	proportion	= Melvezo.Number.Proportion(limitMax,value,controlMax,0.0f,1.0f);
				float	proportion2	= Mathf.Sin(proportion*Mathf.PI/2.0f);
				return Melvezo.Number.Proportion( 0.0f, proportion2, 1.0f, limitMax, springMax );
			}
			
			return value;
		}
		
		/// <summary>
		/// Undoes LimitSpringEase with asin, so 11.41 maps back to 14 under the same bounds; input
		/// is first clamped to the spring range.
		/// </summary>
		float InverseLimitSpringEase( float value, float controlMin, float controlMax, float limitMin, float limitMax, float springMin, float springMax )
		{
			value	= Mathf.Clamp( value, springMin, springMax );
		
			if( value < limitMin )
			{
				float	proportion	= Melvezo.Number.Proportion(limitMin,value,springMin,0.0f,1.0f);
				float	proportion2	= Mathf.Asin(proportion)/(Mathf.PI/2.0f);
				return Melvezo.Number.Proportion( 0.0f, 1-proportion2, 1.0f, controlMin, limitMin );
			}
			else if( value > limitMax )
			{
				float	proportion	= Melvezo.Number.Proportion(limitMax,value,springMax,0.0f,1.0f);
				float	proportion2	= Mathf.Asin(proportion)/(Mathf.PI/2.0f);
				return Melvezo.Number.Proportion( 0.0f, proportion2, 1.0f, limitMax, controlMax );
			}
	
			return value;
		}
		
		void SetTargetZoom( float zoom )
		{
			zoomToTarget	= true;
			
			// Off mobile the requested zoom is used as is.
			if( !Application.isMobilePlatform )
			{
				targetZoom		= zoom;
				return;
			}
			
			float diagonalSize	= Melvezo.ScreenEx.GetSizeInInch(160.0f);
			
			diagonalSize		= Melvezo.Number.Clamp( 5.1f, diagonalSize, CameraOptions.MaxAdjustedScreenSize );
			// Screens of 5.1 inches or less use the requested zoom, screens at
			// MaxAdjustedScreenSize or more use MaxAdjustedZoom, and sizes between are
			// interpolated.
			targetZoom			= Melvezo.Number.Proportion( 5.1f, diagonalSize, CameraOptions.MaxAdjustedScreenSize,
																zoom, CameraOptions.MaxAdjustedZoom );
		}
		
		int GetValidTouchCount()
		{
			int	count	= 0;
			if( Input.touchCount > 0 )
			{
				foreach( var touchIndex in Input.touches )
				{
					if( touchIndex.phase != TouchPhase.Canceled && touchIndex.phase != TouchPhase.Ended )
					{
						count++;
						// The early break means the result is only 0 or 1, telling whether any
						// touch is still active rather than how many are.
						break;
					}
				}
			}

			return count;
		}
		//--------------------------------------------------------------------------------
	}
}
