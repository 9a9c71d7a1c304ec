/*
 * Static vibration interface: Pattern names haptic effects, and Play(Pattern) forwards the
 * pattern's integer id to Play(int). The Enable getter always reports false.
 */
using UnityEngine;

public class Vibration {
	/// <summary>
	/// Ids follow declaration order from 0: Sharp_Click_100 is 0 and the last member, Engine4_33,
	/// is 123. Inserting or reordering members changes every later id passed to Play(int).
	/// </summary>
	public enum Pattern {
		Sharp_Click_100,
		Sharp_Click_66,
		Sharp_Click_33,
		Strong_Click_100,
		Strong_Click_66,
		Strong_Click_33,
		Bump_100,
		Bump_66,
		Bump_33,
		Bounce_100,
		Bounce_66,
		Bounce_33,
		Double_Sharp_Click_100,
		Double_Sharp_Click_66,
		Double_Sharp_Click_33,
		Double_Strong_Click_100,
		Double_Strong_Click_66,
		Double_Strong_Click_33,
		Double_Bump_100,
		Double_Bump_66,
		Double_Bump_33,
		Triple_Strong_Click_100,
		Triple_Strong_Click_66,
		Triple_Strong_Click_33,
		Tick_100,
		Tick_66,
		Tick_33,
		Long_Buzz_100,
		Long_Buzz_66,
		Long_Buzz_33,
		Short_Buzz_100,
		Short_Buzz_66,
		Short_Buzz_33,
		Long_Transition_Ramp_Up_100,
		Long_Transition_Ramp_Up_66,
		Long_Transition_Ramp_Up_33,
		Short_Transition_Ramp_Up_100,
		Short_Transition_Ramp_Up_66,
		Short_Transition_Ramp_Up_33,
		Long_Transition_Ramp_Down_100,
		Long_Transition_Ramp_Down_66,
		Long_Transition_Ramp_Down_33,
		Short_Transition_Ramp_Down_100,
		Short_Transition_Ramp_Down_66,
		Short_Transition_Ramp_Down_33,
		Fast_Pulse_100,
		Fast_Pulse_66,
		Fast_Pulse_33,
		Fast_Pulsing_100,
		Fast_Pulsing_66,
		Fast_Pulsing_33,
		Slow_Pulse_100,
		Slow_Pulse_66,
		Slow_Pulse_33,
		Slow_Pulsing_100,
		Slow_Pulsing_66,
		Slow_Pulsing_33,
		Transition_Bump_100,
		Transition_Bump_66,
		Transition_Bump_33,
		Transition_Bounce_100,
		Transition_Bounce_66,
		Transition_Bounce_33,
		Alert1,
		Alert2,
		Alert3,
		Alert4,
		Alert5,
		Alert6,
		Alert7,
		Alert8,
		Alert9,
		Alert10,
		Explosion1,
		Explosion2,
		Explosion3,
		Explosion4,
		Explosion5,
		Explosion6,
		Explosion7,
		Explosion8,
		Explosion9,
		Explosion10,
		Weapon1,
		Weapon2,
		Weapon3,
		Weapon4,
		Weapon5,
		Weapon6,
		Weapon7,
		Weapon8,
		Weapon9,
		Weapon10,
		Impact_Wood_100,
		Impact_Wood_66,
		Impact_Wood_33,
		Impact_Metal_100,
		Impact_Metal_66,
		Impact_Metal_33,
		Impact_Rubber_100,
		Impact_Rubber_66,
		Impact_Rubber_33,
		Texture1,
		Texture2,
		Texture3,
		Texture4,
		Texture5,
		Texture6,
		Texture7,
		Texture8,
		Texture9,
		Texture10,
		Engine1_100,
		Engine1_66,
		Engine1_33,
		Engine2_100,
		Engine2_66,
		Engine2_33,
		Engine3_100,
		Engine3_66,
		Engine3_33,
		Engine4_100,
		Engine4_66,
		Engine4_33
	}

	public static bool Enable {
		get {
			// Returns false regardless of anything assigned through the setter, which discards its
			// value.
			return false;
		}
		set {
		}
	}

	public static void Play(Pattern pattern) {
		// The cast yields the declaration index; for example, Bump_100 becomes 6.
		Play((int)pattern);
	}

	public static void Play(int id) {
	}

	public static void Stop() {
	}
}
