/*
 * Base for end-of-stage panels. Show runs the subclass's StageFinishedChore as a tracked chore,
 * then resets the widgets and reserves Clear. Chores started through Execute, Spine objects from
 * SpawnSpine and particles from SpawnParticle each go into a list that Clear cancels, despawns or
 * stops, and Clear also removes the OnEvent hook that SpawnSpine added. A WaitButtonRequest is
 * answered with the name of the first listed button clicked.
 */
using Melvezo;

using LodeRunner.Model;

using Spine;
using Spine.Unity;

using System.Collections;
using System.Collections.Generic;
using LodeRunner;
using UnityEngine;

using ParticlePlayground;
using Event = Spine.Event;

public abstract class StageFinishedWidgetBase : ResettableEntity
{
	[Injection]
	protected UserMapStorageModule UserMapStorage;

	public int StageNumber { get; set; }

	protected abstract IEnumerator StageFinishedChore();

	/// <summary>
	/// Holds every chore started through Execute, including the one Show starts; Clear cancels all
	/// of them.
	/// </summary>
	protected List<Chore> Chores = new List<Chore>();
	protected List<Transform> Prefabs = new List<Transform>();
	protected List<PlaygroundParticlesC> Particles = new List<PlaygroundParticlesC>();

	protected abstract void ResetWidgets();

	protected override bool OnSetup()
	{
		ResetWidgets();
		return true;
	}
	protected override void OnCleanup()
	{
		Clear();
	}

	public void Show()
	{
		this.Execute(ExecuteChore());
	}
	private IEnumerator ExecuteChore()
	{
		yield return StageFinishedChore();
		ResetWidgets();
		// Clear cancels every chore in Chores, and the chore running this line is one of them, so
		// Clear is reserved through DPCModule instead of being called here.
		DPCModule.Reserve(0f, () => { Clear(); });
	}

	[Handler]
	private void Handler(StageDomain.Initialized msg)
	{
		ResetWidgets();
		Clear();
	}
	[RequestHandler]
	private IEnumerator Handler(WaitButtonRequest req)
	{
		// Each button name becomes the filter of one Clicked wait. The first match ends the wait,
		// so a click on StagePanel/RestartButton_Ad sets Pressed to that name.
		var wait = WaitFor.Messages();
		foreach (var btn in req.Buttons)
			wait.Kind<UIAssistant.Clicked>(btn, HandlerPriority.Default);
		yield return wait;

		req.Pressed = wait.Message.Filter as string;
		req.Reply();
	}

	protected void ResetWidget(UIRect widget)
	{
		widget.alpha = 0;
		widget.SetActive(false);
	}
	protected Chore Execute(IEnumerator enumerator)
	{
		var chore = Chore.Execute(enumerator);
		Chores.Add(chore);
		return chore;
	}
    protected Transform SpawnSpine(CharacterRow character, Transform parentTr, string animationName, bool loop = true)
    {
        // Returns null when the character or its pooled SideSpine prefab is missing.
        if (character == null) return null;

        var prefab = PrefabPool.Spawn(character.Skeleton + "SideSpine", parentTr);
        if (prefab == null) return null;

        var tr = prefab.transform;
        tr.localScale = new Vector3(0.125f, 0.125f, 1);
        tr.SetLayer("UI");
        tr.SetActive(true);

        var anim = tr.GetComponent<SkeletonAnimation>();
        // A pooled prefab may carry tracks and tint from earlier use, so these are reset before
        // the requested animation starts on track 0.
        anim.state.ClearTracks();
        // Clear removes this hook before the prefab goes back to the pool.
        anim.state.Event += OnEvent;
        anim.timeScale = 1;
        anim.AnimationState.SetAnimation(0, animationName, loop);        
        anim.Skeleton.FlipX = false;
        anim.Skeleton.SetColor(Color.white);
        anim.SetSkin(character.Skin);

        tr.RemoveComponent<SpineAssistant>(false);
        Prefabs.Add(tr);
        return tr;
    }
    protected PlaygroundParticlesC SpawnParticle(Transform tr, string fxName)
	{
		if(string.IsNullOrEmpty(fxName))
			return null;

		// world space에서 스폰했는데 ui space에서 작동하도록 로컬 포지션 안원점으로 변경한다.
		var ps = PlaygroundEx.Play(fxName, tr, Vector3.zero);
		ps.transform.SetLayer("UI", true);
		Particles.Add(ps);
		return ps;
	}
	protected void ClearParticles()
    {
        // Each entry is copied into a local because Stop takes its argument by ref.
        foreach(var ps in Particles)
        {
            PlaygroundParticlesC it = ps;
            PlaygroundEx.Stop(ref it);
        }
        Particles.Clear();
    }
    protected virtual void OnEvent(TrackEntry trackentry, Event e) { }

    private void Clear()
    {		
        Smart.Cleanup(ref Chores);

        foreach (var prefab in Prefabs)
        {
            // The sorting layer goes back to Default, undoing the UI layer a subclass may have
            // set, before the prefab returns to the pool.
            var renderer = prefab.GetComponent<Renderer>();
            if (renderer)
                renderer.sortingLayerName = "Default";

            var anim = prefab.GetComponent<SkeletonAnimation>();
            if (anim) anim.state.Event -= OnEvent;
        }
        
        PrefabPool.DespawnAll(Prefabs);
        ClearParticles();
    }

    protected class WaitButtonRequest : RequestBase
    {
        [Reply] public string Pressed;
        public List<string> Buttons = new List<string>();
    }
    protected class ShareRequest : RequestBase
    {
        [Reply] public bool Success;
    }
}
