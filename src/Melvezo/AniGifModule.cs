/*
 * Records what a camera renders into an animated GIF file. AniGifModule is driven by
 * StartRecording and StopRecording. While recording, each Rendered message from
 * RenderImageListener is throttled to the configured frame rate. The chosen Area of the source is
 * blitted into a temporary render texture of the configured Size, read back into a CPU texture,
 * and its pixels are sent out as an AddFrameCall. Encoding happens in a separate Cord that hosts
 * AniGifEncodeModule, which wraps a GifEncoder and expects the start, add-frame and finish
 * messages in that order. The Cord is created on the first recording and stopped when the module
 * unregisters.
 */
using Moments.Encoder;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Melvezo {
    /// <summary>
    /// AniGif 인코딩 모듈
    /// </summary>
    public class AniGifEncodeModule : Module {
        /// <summary>
        /// Carries the settings that are applied to the encoder before Start. Repeat and Quality
        /// are passed through to GifEncoder unchanged.
        /// </summary>
        public class StartEncodingCall : MessageBase {
            public string FilePath;
            public int Repeat = -1;
            public int Quality = 10;
            public int FrameRate;
        }

        public class AddFrameCall : MessageBase {
            public GifFrame Frame;
        }

        public class FinishEncodingCall : MessageBase {
            public bool ShowInfo;
        }

        /// <summary>
        /// One encoder is reused for every file, and each StartEncodingCall restarts it on a new
        /// path.
        /// </summary>
        private GifEncoder encoder = new GifEncoder();
        private Stopwatch stopwatch = new Stopwatch();
        private string filePath;
        private int frameCount;
        /// <summary>
        /// Holds the sum of whole milliseconds spent in AddFrame for the current file, and is
        /// divided by frameCount when the file is finished.
        /// </summary>
        private long totalEncodingTime;
        
        public AniGifEncodeModule() {}

        public bool IsEncoding { get; private set; }
 
        public override void OnRegistered() {            
        }

        public override void OnUnregistering() {            
        }

        [Handler]
        private void Handler(StartEncodingCall msg) {
            this.encoder.SetRepeat(msg.Repeat);
            this.encoder.SetQuality(msg.Quality);
            this.encoder.SetFrameRate(msg.FrameRate);
            this.filePath = msg.FilePath;
            PathEx.AssurePath(this.filePath);                        
            this.encoder.Start(this.filePath);
            // The counters are reset here so the average printed on finish covers only this file.
            this.frameCount = 0;
            this.totalEncodingTime = 0;
            this.IsEncoding = true;
        }

        [Handler]
        private void Handler(AddFrameCall msg) {
            // Frames that arrive before a start or after a finish are logged and dropped, and the
            // counters are left unchanged.
            if (!this.IsEncoding) {
                Debug.LogError("AniGifEncodeModule.Handler(): Currently not encoding");
                return;
            }
            // The stopwatch is reset before each frame so it times only this AddFrame.
            // ElapsedMilliseconds truncates, so a frame that takes 0.7 ms adds 0.
            this.stopwatch.Reset();
            this.stopwatch.Start();
            this.encoder.AddFrame(msg.Frame);                        
            this.stopwatch.Stop();

            this.frameCount++;
            this.totalEncodingTime += this.stopwatch.ElapsedMilliseconds;
        }

        [Handler]
        private void Handler(FinishEncodingCall msg) {
            if (!this.IsEncoding) {
                Debug.LogError("AniGifEncodeModule.Handler(): Currently not encoding");
                return;
            }
            
            // Once IsEncoding is false, further AddFrameCall and FinishEncodingCall messages are
            // rejected until the next StartEncodingCall.
            this.encoder.Finish();
            this.IsEncoding = false;

            if (msg.ShowInfo) {
                // For example, 3 frames totalling 45 ms print 15.0ms. With no frames added, the
                // float division 0/0 gives NaN.
                var avg = (float)this.totalEncodingTime / (float)this.frameCount;
                Debug.Log(string.Format("Encoding Finished: {0} / Frames: {1} / {2:F1}ms",
                    filePath, this.frameCount, avg));
            }                        
        }        
    }

    /// <summary>
    /// AniGif 생성 모듈
    /// </summary> 
    public class AniGifModule : Module {
        public const string DEFAULT_SAVE_DIRECTORY = "Screenshot/AniGif";
        public const string DEFAULT_SAVE_NAME = "Ani";

        /// <summary>
        /// Size is the output GIF size in pixels. Area gives the source region in 0..1 texture
        /// coordinates; BlitToFrameTexture uses its left, right, bottom and top as the quad's UVs.
        /// The defaults are Quality 10 and FrameRate 15.
        /// </summary>
        public class Options {
            public PointI Size;
            public RectF  Area;
            public int    Repeat;
            public int    Quality = 10;
            public int    FrameRate = 15;   
        }
                                
        public bool IsRecording { get; private set; }
        public string SaveFileFolder = DEFAULT_SAVE_DIRECTORY;
        public string SaveFileName = DEFAULT_SAVE_NAME;

        // Capture target
        private Camera targetCamera;
        /// <summary>
        /// Kept from StartRecording onward, because the Rendered handler reads FrameRate and Size
        /// from it on every frame.
        /// </summary>
        private Options opt;

        // Frame capture
        private float lastFrameCaptureTime;
        
        // Blit        
        private Material blitMat;
        private RenderTexture frameRt;
        /// <summary>
        /// CPU-side copy of each captured frame at Size. It is created per recording in
        /// PrepareTexture and destroyed in StopRecording.
        /// </summary>
        private Texture2D frameTex;

        // Encoding Cord
        private Cord cord;

        public AniGifModule() {}

        private class EncodingCord : Cord {
            protected override void OnInitialize() {
                this.Polling = false;
                this.RegisterModule(new AniGifEncodeModule(), ModulePriority.Default);
            }
        }

        /// <summary>
        /// The blit material is created once per registration and released in OnUnregistering.
        /// </summary>
        public override void OnRegistered() {
            this.PrepareBlitMaterial();
        }

        public override void OnUnregistering() {            
            // An active recording is stopped first, so its FinishEncodingCall is dispatched to the
            // cord ahead of the StopCall.
            if (this.IsRecording) {
                this.StopRecording();
            }
            if (this.cord != null) {
                Cord.DispatchTo(this.cord, new Cord.StopCall(), null);
                this.cord = null;
            }
            Smart.Cleanup(ref this.blitMat);
        }

        /// <summary>
        /// 녹화 시작
        /// </summary>
        public void StartRecording(Camera camera, Options options) {
            // The steps run in order: store the target, create the cord if needed, allocate
            // frameTex, send the start message, and only then enable the listener. As a result, no
            // Rendered message can arrive before the encoder has started and the texture exists.
            this.targetCamera = camera;
            this.opt = options;
            this.PrepareEncoder();
            this.PrepareTexture();

            var startCall = new AniGifEncodeModule.StartEncodingCall();
            // The file path is built from the project-relative SaveFileFolder, SaveFileName and a
            // .gif extension.
            startCall.FilePath = PathEx.AssureUniqueFilePath(UnityPath.ProjectToFullPath(SaveFileFolder), SaveFileName, ".gif");
            startCall.Quality = this.opt.Quality;            
            startCall.FrameRate = this.opt.FrameRate;
            startCall.Repeat = options.Repeat;
            Cord.DispatchTo(this.cord, startCall, null);

            this.IsRecording = true;
            // A zero value marks that no frame has been captured yet; the Rendered handler treats
            // it specially.
            this.lastFrameCaptureTime = 0;
            RenderImageListener.Enable(this.targetCamera, this);
        }

        /// <summary>
        /// 녹화 종료
        /// </summary>
        public void StopRecording() {
            // The listener is disabled before the finish message is sent, so no AddFrameCall can
            // follow it.
            this.IsRecording = false;
            RenderImageListener.Disable(this.targetCamera, false);
            var msg = new AniGifEncodeModule.FinishEncodingCall();
            msg.ShowInfo = true;
            Cord.DispatchTo(this.cord, msg, null);
            // The texture can be destroyed right after the finish message, because each frame's
            // pixels were already copied into an array by GetPixels32.
            this.CleanupTexture();
            this.targetCamera = null;
        }

        /// <summary>
        /// 마지막 렌더 이벤트
        /// </summary>
        [Handler(Filter.This)]
        private void Handler(RenderImageListener.Rendered msg) {
            // Throttle trace at FrameRate 15, where the interval is about 0.0667 s. On the first
            // render, at now=12.3, the frame is captured and last becomes 12.3. At 12.35 the
            // render is skipped. At 12.37 it is captured and last becomes the scheduled 12.3667,
            // not now, so drift does not build up. After a stall, last advances one interval per
            // captured render until it catches up.
            var frameInterval = 1.0f / this.opt.FrameRate;            
            var thisFrameTime = this.lastFrameCaptureTime + frameInterval;
            var now = TimeEx.RealtimeSinceStartup;            
            if (now < thisFrameTime) return;
            this.lastFrameCaptureTime = this.lastFrameCaptureTime == 0 ? now : thisFrameTime;
                        
            // The temporary buffer uses the output Size and the source's format with no depth
            // buffer. It is released as soon as ReadPixels has copied it into frameTex.
            var frameBuffer = RenderTexture.GetTemporary(this.opt.Size.x, this.opt.Size.y, 0, msg.Source.format);
            this.BlitToFrameTexture(msg.Source, frameBuffer);
            RenderTexture.ReleaseTemporary(frameBuffer);

            var addFrameCall = new AniGifEncodeModule.AddFrameCall();
            addFrameCall.Frame = new GifFrame();
            addFrameCall.Frame.Width = this.frameTex.width;
            addFrameCall.Frame.Height = this.frameTex.height;
            // GetPixels32 returns a new array, so the message owns its pixel data independently of
            // frameTex.
            addFrameCall.Frame.Data = this.frameTex.GetPixels32();
            Cord.DispatchTo(this.cord, addFrameCall, null);
        }

        private void PrepareBlitMaterial() {
            this.blitMat = new Material(Shader.Find("Hidden/BlitCopy"));
            // HideAndDontSave keeps the runtime-created material out of the hierarchy and out of
            // saved scenes.
            this.blitMat.hideFlags = HideFlags.HideAndDontSave;
        }

        private void PrepareEncoder() {
            if (this.cord != null) return;
            this.cord = new EncodingCord();
            this.cord.Run("AniGifEncodingCord");
        }

        private void PrepareTexture() {
            this.frameTex = new Texture2D(this.opt.Size.x, this.opt.Size.y, TextureFormat.ARGB32, false);
        }

        private void CleanupTexture() {
            Smart.Cleanup(ref this.frameTex);
        }

        private void BlitToFrameTexture(RenderTexture src, RenderTexture dest) {
            // dest is made the active render target so both the GL quad and ReadPixels use it.
            // PopActive restores the previous target.
            RenderTextureEx.PushActive(dest);
            this.blitMat.SetTexture("_MainTex", src);

            GL.PushMatrix();
            // LoadOrtho maps 0..1 onto the whole target. The strip's vertex order (bottom-left,
            // top-left, bottom-right, top-right) forms two triangles covering the full buffer. Its
            // UVs come from Area, so an Area of (0,0)-(1,1) copies the whole source, while a
            // smaller Area is stretched to fill Size.
            GL.LoadOrtho();
            this.blitMat.SetPass(0);
            GL.Begin(GL.TRIANGLE_STRIP);
            // bottom-left vertex
            GL.TexCoord2(this.opt.Area.left, this.opt.Area.bottom);
            GL.Vertex3(0, 0, 0);
            // top-left vertex
            GL.TexCoord2(this.opt.Area.left, this.opt.Area.top);
            GL.Vertex3(0, 1, 0);
            // bottom-right vertex
            GL.TexCoord2(this.opt.Area.right, this.opt.Area.bottom);
            GL.Vertex3(1, 0, 0);
            // top-right vertex
            GL.TexCoord2(this.opt.Area.right, this.opt.Area.top);
            GL.Vertex3(1, 1, 0);
            GL.End();
            GL.PopMatrix();

            // ReadPixels copies from the active target into frameTex at 0,0 over its full size.
            // Apply is not called, because only the CPU-side pixels are read afterwards.
            this.frameTex.ReadPixels(new Rect(0, 0, this.frameTex.width, this.frameTex.height), 0, 0, false);
            RenderTextureEx.PopActive();            
        }

        /// <summary>
        /// Resamples bilinearly into a new width and height. Every new pixel is sampled from the
        /// old contents before tex.Resize changes the texture. With width 4, the u values are 0,
        /// 0.25, 0.5 and 0.75.
        /// </summary>
        private void Resize(Texture2D tex, int width, int height) {
            if (tex.width == width && tex.height == height) return;

            var pixels = new Color[width * height];
            var dw = 1f / width;
            var dh = 1f / height;
            for (int i = 0; i < pixels.Length; ++i) {
                int x = i % width;
                int y = i / width;
                pixels[i] = tex.GetPixelBilinear(dw * x, dh * y);
            }
            tex.Resize(width, height);
            tex.SetPixels(pixels, 0);
            tex.Apply();
        }
    }
}
