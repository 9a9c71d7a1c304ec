// Stands in for the ad service module: this build has no ad service, so no ad ever loads and
// ShowInterstitial always fails; callers take their no-ad path.
using Melvezo;

/// <summary>
/// Interstitial and rewarded-video ads. Load results come as InterstitialLoadFinished, and a shown
/// interstitial ends with InterstitialClosed.
/// </summary>
public class AdMobModule : Module
{
	public class InterstitialLoadFinished : MessageBase
	{
		public bool Success;
		public string Message;
	}

	public class InterstitialClosed : MessageBase
	{
	}

	public string BannerAdUnitId { get; set; }
	public string InterstitialAdUnitId { get; set; }
	public string RewardBasedVideoUnitId { get; set; }

	/// <summary>
	/// True while an interstitial request is loading. Nothing ever loads here.
	/// </summary>
	public bool IsLoadingInterstitial { get; private set; }

	public override void OnRegistered()
	{
		IsLoadingInterstitial = false;
	}

	public override void OnUnregistering()
	{
	}

	/// <summary>
	/// Asks for an interstitial. With no ad service there is nothing to load, so no load starts.
	/// </summary>
	public void RequestInterstitial()
	{
		IsLoadingInterstitial = false;
	}

	/// <summary>
	/// Shows a loaded interstitial; returns false when none is loaded, which is always the case here.
	/// </summary>
	public bool ShowInterstitial()
	{
		return false;
	}

	public void CleanupRewardBasedVideo()
	{
	}
}
