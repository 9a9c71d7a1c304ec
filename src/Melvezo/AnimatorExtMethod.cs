using UnityEngine;

namespace Melvezo
{
	public static class AnimatorExtMethod
	{
		/// <summary>
		/// Finds the name whose hash is given among the animator's parameters; a hash with no
		/// match comes back as the number in text, e.g. "-1234567".
		/// </summary>
		public static string GetHashName(this Animator animator, int hash)
		{
			var parameters = animator.parameters;
			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i].nameHash == hash)
					return parameters[i].name;
			}
			return hash.ToString();
		}
	}
}
