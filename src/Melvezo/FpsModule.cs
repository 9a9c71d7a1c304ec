/*
 * Counts Update calls. Once at least one real-time second has passed, it sets Fps to frames
 * divided by elapsed seconds and raises FpsChanged for that frame only.
 */
using UnityEngine;

namespace Melvezo
{
	public class FpsModule : Module
	{
		public float	ElapsedTime;
		public int		Frames;
		public float	Fps;
		public bool		FpsChanged;

		private float	lastMeasureTime;

		public FpsModule()
		{
		}

		public override void Update()
		{
			Frames++;

			float time = Time.realtimeSinceStartup;

			if(time - lastMeasureTime >= 1f)
			{
				ElapsedTime = (time - lastMeasureTime);
				lastMeasureTime = time;

				Fps = Frames / ElapsedTime;
				Frames = 0;

				FpsChanged = true;
			}
			else
			{
				FpsChanged = false;
			}
		}
	}
}
