/*
 * Adds fixed Variant, ContentDownload and Market values to the global config.
 */
using UnityEngine;
using Melvezo;

public class DirectiveToConfig
{
	public static void Apply()
	{
		var config = GameSystem.Config;
		config.Add("Variant", "Retail");
		config.Add("ContentDownload", "False");
		config.Add("Market", "General");
	}
}
