using System;
using System.Linq;
using ObleNo.Console;

namespace ObleNo.Diagnostics
{
	/// <summary>
	/// A trace containing a moment and memory usage.
	/// </summary>
	public class MemoryTrace
	{
		private const int padSize = 10;

		/// <summary>
		/// A moment in time.
		/// </summary>
		public DateTime time;

		/// <summary>
		/// A user-supplied label to identify where this trace is.
		/// </summary>
		public String label;

		/// <summary>
		/// Total memory in use.
		/// </summary>
		public Int64 memory;

    public MemoryTrace(String label)
    {
      this.time = DateTime.Now;
      this.label = label;

      // Collecting and waiting for finalizers before reading keeps garbage still waiting to be
      // freed out of the figure, at the cost of a full GC on every trace.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      this.memory = GC.GetTotalMemory(true);
    }

		/// <summary>
		/// Dump (to console) from the first of traces to the last of traces.
		/// </summary>
		/// <param name="prevStep"></param>
		/// <param name="curStep"></param>
		public static void DumpTraces(MemoryTrace prevStep, MemoryTrace curStep)
		{
			MemoryTrace[] traces = new MemoryTrace[] { prevStep, curStep };
			DumpTraces(traces);
		}

		/// <summary>
		/// Dump (to console) from the first of traces to the last of traces.
		/// </summary>
		/// <param name="traces"></param>
		public static void DumpTraces(MemoryTrace[] traces)
		{
			// A null array is not checked and throws here.
			if (traces.Length == 0)
				return;

			// set "first" and "last" objects.
			MemoryTrace first = traces.First();
			MemoryTrace last = traces.Last();
			MemoryTrace prev = null;

			foreach (MemoryTrace t in traces)
			{
				// Only the first trace prints an absolute time and size; later rows print deltas
				// from the previous trace, and the last row is left to the summary.
				if (null == prev)
				{
					first = t;

					SynchronizedConsole.WriteLine(
						first.time.ToString("hh:mm:ss.fffffff") + " " + Math.Round((double)first.memory / 1024.0, 3).ToString() + "kb " + first.label,
            ConsoleColor.Green);
				}
				else if (!Object.ReferenceEquals(t, last))
				{
					SynchronizedConsole.WriteLine(
						(t.time - prev.time).TotalMilliseconds.ToString().PadLeft(padSize)
						+ "ms "
						+
						Math.Round(((double)t.memory - (double)prev.memory) / 1024.0, 3).ToString().PadLeft(padSize)
						+ "kb "
						+ t.label,
            ConsoleColor.White
            );
				}

				prev = t;
			}

			// With exactly two traces the middle section is empty, so the red start line is
			// skipped and only the total delta is printed.
			if (2 != traces.Length)
				SynchronizedConsole.WriteLine(
					first.time.ToString("hh:mm:ss.fffffff") + " " + Math.Round((double)first.memory / 1024.0, 3).ToString() + "kb ",
          ConsoleColor.Red);

			// Total elapsed time and memory change, from the first trace to the last.
			SynchronizedConsole.WriteLine(
				(last.time - first.time).TotalMilliseconds.ToString().PadLeft(padSize)
				+ "ms "
				+ Math.Round(((double)last.memory - (double)first.memory) / 1024.0 , 3).ToString().PadLeft(padSize)
				+ "kb "
				+ last.label,
        ConsoleColor.Red
        );
		}
	}
}
