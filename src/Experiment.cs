using System;
using UnityEngine;

/// <summary>
/// 실험을 하기 위한 콘솔.
/// 씬으로 만들면 어딘가에 쓸대 있겠지만. 씬 안만들고 싶고, 겨우 이렀게 분리한다.
/// </summary>
public class Experiment {
	protected uint MemBefore;
	protected uint MemAfter;
	protected uint MemDiff;

	protected long ElapsedInMs;
	protected TimeSpan Elapsed;
	protected System.Diagnostics.Stopwatch Stopwatch = new System.Diagnostics.Stopwatch();

	protected void BeginMeasure()
	{
		// Memory is sampled before starting the clock so the sample is not timed.
		MemBefore = UnityEngine.Profiling.Profiler.GetMonoUsedSize();

		Stopwatch.Reset();
		Stopwatch.Start();
	}

	protected void EndMeasure()
	{
		Stopwatch.Stop();
		Elapsed = Stopwatch.Elapsed;
		ElapsedInMs = Stopwatch.ElapsedMilliseconds;

		MemAfter = UnityEngine.Profiling.Profiler.GetMonoUsedSize();
		// Unsigned subtraction; if usage drops, for example after a collection, the result wraps
		// to a huge value.
		MemDiff = MemAfter - MemBefore;
	}
}
