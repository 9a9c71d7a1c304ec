/*
 * Supplies modules with empty virtual update and registration hooks. LateModule adds a LateUpdate
 * hook whose priority defaults to 3000.
 */
namespace Melvezo
{
	public class Module : IModule
	{
		public Module()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void FixedUpdate()
		{
		}

		public virtual void LastUpdate()
		{
		}

		public virtual void OnRegistered()
		{
		}

		public virtual void OnUnregistering()
		{
		}
	}

	public class LateModule : Module, ILateUpdate
	{
		public LateModule()
		{
		}

		public virtual int LateUpdatePriority
		{
			get { return 3000; }
		}

		public virtual void LateUpdate()
		{
		}
	}
}
