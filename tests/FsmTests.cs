/*
 * Tests FSM<T>, which calls the [FSM] methods named after a state only while that state is
 * current. A switch runs the old state's end before the new state's begin.
 */
using System.Collections.Generic;
using Melvezo;
using Xunit;

public class FsmTests {
	enum Gait { Stand, Walk }

	class Walker {
		public readonly List<string> Log = new List<string>();
		public FSM<Gait> Fsm = new FSM<Gait>();
		public int Steps;

		[FSM] void Stand(BeginState e) { Log.Add("stand.begin"); }
		[FSM] void Stand(EndState e) { Log.Add("stand.end"); }
		[FSM] void Stand(string command) { if(command == "go") Fsm.SwitchTo(Gait.Walk); }
		[FSM] void Walk(BeginState e) { Log.Add("walk.begin"); }
		/// <summary>
		/// The second Updating switches back to Stand. After the two Update calls the state is
		/// Stand and Steps is 2.
		/// </summary>
		[FSM] void Walk(Updating e) { if(++Steps == 2) Fsm.SwitchTo(Gait.Stand); }
		[FSM] void Walk(EndState e) { Log.Add("walk.end"); }
	}

	[Fact]
	public void SwitchesRunEndThenBeginAndUpdatingOnlyInItsState() {
		Harness.StartFramework();
		var walker = new Walker();
		walker.Fsm.Setup(walker, Gait.Stand);
		walker.Fsm.Input("stay");
		walker.Fsm.Update();
		Assert.Equal(Gait.Stand, walker.Fsm.CurrentState);

		walker.Fsm.Input("go");
		Assert.Equal(Gait.Walk, walker.Fsm.CurrentState);
		walker.Fsm.Update();
		walker.Fsm.Update();
		Assert.Equal(Gait.Stand, walker.Fsm.CurrentState);
		Assert.Equal(2, walker.Steps);
		Assert.Equal(new[] { "stand.begin", "stand.end", "walk.begin", "walk.end", "stand.begin" }, walker.Log);
	}
}
