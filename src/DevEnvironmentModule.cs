/*
 * Developer hooks for the scene. Registration empties the editor node and may launch a local
 * server, and quitting restores the editor font. F8 or the AniGif dev command toggles GIF capture
 * from the camera under UIRoot, using settings read from AniGifOptions. F10 or the Server command
 * logs in when the SSE module reports no connection and logs out otherwise.
 */
using UnityEngine;
using Melvezo;
using System.ComponentModel;
using System;
using LodeRunner.Common;
using Model = LodeRunner.Model;

public class DevEnvironmentModule : Module
{
	[Injection(PostInject = true)]
	SSEModule sse;
	
	[Injection(PostInject = true)]
	ServerModule serverModule;

	[SceneObject("2DRoot/StageOrigin/Editor")]
	Transform editorTr;

	[SceneObject("UIRoot/Camera")]
	Camera camera;

	DynRef<AniGifModule> aniGifModule = default(DynRef<AniGifModule>);

	public override void OnRegistered ()
	{
		editorTr.ClearChildren();

		// ToLower makes the match case-insensitive, so "Local" also counts. The LaunchLocalServer
		// switch must be on as well.
		bool useLocalServer = GameSystem.Config["ServerName"].ToLower() == "local";
		if (useLocalServer && GameSystem.IsConfigOn("LaunchLocalServer"))
		{
			LaunchLocalServer();
		}
	}

	[Handler]
	void Handler(InitialExecution.Quitting msg)
	{
		Model.I17N.RestoreEditorFont();
	}

	[DevCommand("AniGif")]
	[KeyBind(KeyCode.F8)]
	void ToggleRecord()
	{
		// Without an installed recorder the key only logs a message and returns.
		if (!aniGifModule)
		{
			Debug.Log("DevEnvironmentModule.ToggleRecord(): No AniGifModule Installed");
			return;
		}

		bool recording = this.aniGifModule.Target.IsRecording;

		if (recording)
		{
			Debug.Log("AniGif: Stop Recording");
			this.aniGifModule.Target.StopRecording();
		}
		else
		{
			Debug.Log("AniGif: Start Recording");

			var options = new AniGifModule.Options();
			options.Quality = Model.AniGifOptions.Quality;
			options.FrameRate = Model.AniGifOptions.FrameRate;
			options.Repeat = Model.AniGifOptions.Repeat;

			// With the multiplier the GIF size follows the screen: a 1280x720 screen at 0.5 gives
			// 640x360. Otherwise the fixed Width and Height are used, 320x180 by default.
			if (Model.AniGifOptions.UseSizeMultiplier)
			{
				options.Size = new PointI(
					(int)(Screen.width * Model.AniGifOptions.SizeMultiplier),
					(int)(Screen.height * Model.AniGifOptions.SizeMultiplier));
			}
			else
			{
				options.Size = new PointI(Model.AniGifOptions.Width, Model.AniGifOptions.Height);
			}

			options.Area = new RectF(
				Model.AniGifOptions.AreaLeft,
				Model.AniGifOptions.AreaTop,
				Model.AniGifOptions.AreaRight,
				Model.AniGifOptions.AreaBottom);

			this.aniGifModule.Target.StartRecording(this.camera, options);
		}
	}

	[DevCommand("Server")]
	[KeyBind(KeyCode.F10)]
	void ToggleLogin()
	{
		if (sse.IsConnected)
		{
			serverModule.Logout();
		}
		else
		{
			serverModule.Login();
		}
	}

	// Local

	private void LaunchLocalServer()
	{
	}
}
