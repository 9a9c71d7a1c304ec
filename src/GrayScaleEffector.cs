/*
 * Fades a full-screen image effect in and out over the camera, driven by a material whose color
 * and alpha carry the tint. The static Activate and Deactive find the registered module and start
 * a FadeChore coroutine. The coroutine lerps the material color over time. While active, the
 * camera's render listener routes each frame through the Rendered handler, which blits the source
 * image through the material. A fade that ends at near-zero alpha switches the listener off again.
 * The material exists only between OnRegistered and OnUnregistering.
 */
using UnityEngine;
using System.Collections;
using Melvezo;
using LodeRunner;


public class GrayScaleEffector : Module
{
	// inputs
	[SceneObject("2DRoot/Camera")]
	Camera camera = null;
	
	// fields
	Material mat = null;
	bool active = false;
	/// <summary>
	/// The fade currently writing mat.color; a new fade cancels it so two coroutines never fight
	/// over the color.
	/// </summary>
	Chore fadeChore = null;
		

	// interface
	public static bool IsActivated
	{
		get
		{
			GrayScaleEffector module = GameSystem.FindModule<GrayScaleEffector>();
			if(module == null)
				return false;

			return module.active;
		}
	}

	public static Color CurrentColor
	{
		get
		{
			GrayScaleEffector module = GameSystem.FindModule<GrayScaleEffector>();
			if(module == null)
				return Color.clear;

			return module.mat.color;
		}
	}

		
	public override void OnRegistered()
	{
		mat = MaterialEx.Instantiate("Mat_FsGrayScale");
	}

	public override void OnUnregistering()
	{
		Smart.Cleanup(ref mat);
	}
	

	public static void Activate(Color color, float duration = 0, float delay = 0)
	{
		GrayScaleEffector module = GameSystem.FindModule<GrayScaleEffector>();
		if(module == null)
			return;

		module.DoActivate(color, duration, delay);
	}

	public static void Deactive(float duration = 0, float delay = 0)
	{
		GrayScaleEffector module = GameSystem.FindModule<GrayScaleEffector>();
		if(module == null)
			return;
		
		module.DoDeactive(duration, delay);
	}


	IEnumerator FadeChore(Color toColor, float duration, float delay)
	{
		Color fromColor = mat.color;

		// When both the starting and target alpha are zero, the delay and the fade are skipped and
		// control goes straight to the shutdown check below.
		if(fromColor.a > 0 || toColor.a > 0)
		{
			// wait delay
			if(delay > 0)
				yield return WaitFor.Seconds(delay);

			// no fade
			if(duration <= 0)
			{
				mat.color = toColor;
				yield break;
			}
		
			// fade
			float startTime = TimeEx.Time;
			float t = 0;
			while(t < 1)
			{
				// Progress is elapsed time over duration, clamped to 0..1. With duration 2, one
				// second in gives t = 0.5 and the color is halfway between fromColor and toColor.
				t = Mathf.Clamp01((TimeEx.Time - startTime) / duration);
				mat.color = Color.Lerp(fromColor, toColor, t);
				yield return WaitFor.Update();
			}
		}

		// Only a fade that ends effectively transparent turns the effect off. This also covers a
		// Deactive whose delay or fade was skipped.
		if(toColor.a < 0.001f)
		{
			RenderImageListener.Disable(camera, false);
			active = false;
		}
	}

	
	
	// render
	[Handler(Filter.This)]
	void Handler(RenderImageListener.Rendered msg)
	{
		// The source texture is bound to the material before the blit so the shader samples the
		// current frame.
		mat.SetTexture("_MainTex", msg.Source);
		mat.SetPass(0);
		Graphics.Blit(msg.Source, msg.Dest, mat);
	}


	// nutil
	void DoActivate(Color color, float duration, float delay = 0)
	{
		// From an inactive state the fade starts from the target color at zero alpha, so it fades
		// in from nothing rather than from whatever color was left on the material.
		if(active == false)
		{
			Color start = color;
			start.a = 0;
			mat.color = start;
		}

		RenderImageListener.Enable(camera, this);
		active = true;
		
		if(fadeChore != null)
			fadeChore.Cancel();
		fadeChore = Chore.Execute<Color, float, float>(FadeChore, color, duration, delay);
	}
	
	void DoDeactive(float duration, float delay = 0)
	{
		if(active == false)
			return;

		// Deactivating keeps the current RGB and fades only the alpha to zero, so the tint does
		// not shift hue while it disappears.
		Color end = mat.color;
		end.a = 0;

		if(fadeChore != null)
			fadeChore.Cancel();
		fadeChore = Chore.Execute<Color, float, float>(FadeChore, end, duration, delay);
	}
}
