/*
 * Switches between control modes among the registered ControlModeModule instances. Activate sets
 * Active to true on modules of the given type and false on all others, dispatching Activated for
 * each module whose state actually changes. PauseControlMode and ResumeControlMode forward to
 * every registered control mode's virtual Pause and Resume, which do nothing unless overridden.
 */
using Melvezo;

public class ControlModeModule : Module
{
	public class Slowed : MessageBase
	{
		public bool On;
	}

	public class Activated : MessageBase
	{
		public string ModuleName;
	}

	public virtual bool Active { get; set; }

	public static void Activate<T>() where T : ControlModeModule
	{
		var modules = GameSystem.ModuleManager.Modules;
		for (var i = 0; i < modules.Count; i++)
		{
			var module = modules[i].Module as ControlModeModule;
			if (module != null)
			{
				// Exact type match, so subclasses of T are deactivated.
				var active = module.GetType() == typeof (T); 
				
				// Modules already in the wanted state are skipped and send no message.
				if (module.Active == active)
					continue;
				
				module.Active = active;
				// The message names the target type even when the changed module is one being
				// deactivated.
				activatedMsg.ModuleName = typeof (T).Name;
				activatedMsg.Dispatch();
			}
		}
	}
	
	public static void Activate(string moduleTypeName)
	{
		var modules = GameSystem.ModuleManager.Modules;
		for (var i = 0; i < modules.Count; i++)
		{
			var module = modules[i].Module as ControlModeModule;
			if (module != null)
			{
				// Matches on the short type name only, without the namespace.
				var active = module.GetType().Name == moduleTypeName; 
				
				if (module.Active == active)
					continue;
				
				module.Active = active;
				activatedMsg.ModuleName = moduleTypeName;
				activatedMsg.Dispatch();
			}
		}
	}
	
	public static void PauseControlMode()
	{
		for (var i = 0; i < GameSystem.ModuleManager.Modules.Count; i++)
		{
			var info = GameSystem.ModuleManager.Modules[i];
			var module = info.Module as ControlModeModule;
			if (module != null)
				module.Pause();
		}
	}

	public static void ResumeControlMode()
	{
		for (var i = 0; i < GameSystem.ModuleManager.Modules.Count; i++)
		{
			var info = GameSystem.ModuleManager.Modules[i];
			var module = info.Module as ControlModeModule;
			if (module != null)
				module.Resume();
		}
	}

	public virtual void Pause() { }
	public virtual void Resume() { }

	/// <summary>
	/// One shared message instance is reused for every dispatch, with its ModuleName overwritten
	/// each time.
	/// </summary>
	static private Activated activatedMsg = new Activated();
}
