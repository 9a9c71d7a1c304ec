/*
 * Marks methods as implicitly used, for JetBrains code analysis.
 */
using System;
using UnityEngine;
using JetBrains.Annotations;

namespace Melvezo {
	[AttributeUsage(AttributeTargets.Method)]
	[MeansImplicitUse(ImplicitUseKindFlags.Access)]
	public class UnityHandlerAttribute : Attribute {
	}
}
