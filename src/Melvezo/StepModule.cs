namespace Melvezo
{
	/// <summary>
	/// Runs three phases in order, then unregisters itself. Each phase's Update returns true when
	/// the phase is finished.
	/// </summary>
	public class StepModule : IModule
	{
		public enum Step
		{
			Unregistered,   // 최초 상태
			PreStep,        // 초기 동작
			PeriStep,       // 주로 사용하는 단계
			PostStep,       // 마지막 처리
		}
		public Step CurrentStep;


		void IModule.Update()
		{
			// 최초 상태에서는, Enter 동작과 바로 이어짐
			if (this.CurrentStep == Step.Unregistered)
			{
				this.CurrentStep = Step.PreStep;
				this.PreStep_Enter();
			}

			// 블럭 튀어나갈때까지 다음 함수 호출 지속
			while (true)
			{
				switch (this.CurrentStep)
				{
					case Step.PreStep:
						if (this.PreStep_Update() == false)
							return;
						this.PreStep_Exit();
						this.CurrentStep = Step.PeriStep;
						this.PeriStep_Enter();
						break;
					case Step.PeriStep:
						if (this.PeriStep_Update() == false)
							return;
						this.PeriStep_Exit();
						this.CurrentStep = Step.PostStep;
						this.PostStep_Enter();
						break;
					case Step.PostStep:
						if (this.PostStep_Update() == false)
							return;
						this.PostStep_Exit();
						// Reset before unregistering, so registering the module again restarts
						// from PreStep.
						this.CurrentStep = Step.Unregistered;
						GameSystem.UnregisterModule(this);
						return;
				}
			}
		}
		void IModule.FixedUpdate() { }
		void IModule.LastUpdate() { }

		public virtual void OnRegistered() { }
		public virtual void OnUnregistering() { }

		protected virtual void PreStep_Enter() { }
		protected virtual bool PreStep_Update() { return true; }     // 블럭 튀어나갈 경우 false 반환
		protected virtual void PreStep_Exit() { }

		protected virtual void PeriStep_Enter() { }
		protected virtual bool PeriStep_Update() { return true; }    // 블럭 튀어나갈 경우 false 반환
		protected virtual void PeriStep_Exit() { }

		protected virtual void PostStep_Enter() { }
		protected virtual bool PostStep_Update() { return true; }    // 블럭 튀어나갈 경우 false 반환
		protected virtual void PostStep_Exit() { }
	}
}
