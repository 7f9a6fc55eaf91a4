/*
 * Tests MultiAcqWaveform, which gathers pulses of alternating polarity from successive
 * acquisitions into one result waveform and saves or loads it as CSV. The synthetic samples are
 * all distinct, so each assertion can trace a result value back to its acquisition and index. Each
 * test builds its own waveform and, where files are needed, its own directory from Scopes.TempDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RalroTra.Tests {
	public class MultiAcqWaveformTests {
		// Pulses of one polarity: 50 samples of sign, then a 5-sample gap of the other sign; every
		// sample value is distinct so that the result shows where it came from.
		private static double[] mAcquisition(int sign, int blocks) {
			double[] samples = new double[55 * blocks];
			for (int i = 0; i < samples.Length; i++) {
				// For sign 1, i = 0..49 gives 1..50, i = 50..54 gives -51..-55, and i = 55 starts
				// the next block at 56, so four blocks make 220 samples.
				samples[i] = (i % 55 < 50 ? sign : -sign) * (1 + i);
			}
			return samples;
		}

		private static double[] mSlice(double[] samples, int first, int last) {
			// Both ends are inclusive: first 55 and last 109 take 55 values.
			return samples.Skip(first).Take(last - first + 1).ToArray();
		}

		[Fact]
		public void BuildsAlternatingPulsesOverSeveralAcquisitionsAndSavesAndLoadsThem() {
			double[] positive = mAcquisition(1, 4);
			double[] negative = mAcquisition(-1, 4);
			IMultiAcqWaveform waveform = new MultiAcqWaveform(200);

			// The positive acquisition alone yields one pulse of 55 samples; the negative one then
			// returns 165, which completes the pulses that were waiting.
			Assert.Equal(55, waveform.ProcessAcquisition(positive, 0, positive.Length - 1));
			Assert.Equal(55, waveform.ActualSize);
			// the positive pulses left over wait for the negative ones
			Assert.Equal(165, waveform.ProcessAcquisition(negative, 0, negative.Length - 1));
			// Only blocks 1 and 2 of each acquisition appear, alternating by polarity; block 0 and
			// block 3 of both are absent from the result.
			double[] expected = mSlice(positive, 55, 109).Concat(mSlice(negative, 55, 109))
				.Concat(mSlice(positive, 110, 164)).Concat(mSlice(negative, 110, 164)).ToArray();
			Assert.Equal(expected, mSlice(waveform.ResultWaveform, 0, waveform.ActualSize - 1));

			string csv = Path.Combine(Scopes.TempDir(), "result.csv");
			waveform.OutputToCSVFile(csv, 100);
			string[] periods = File.ReadAllLines(Path.ChangeExtension(csv, "txt"));
			Assert.Equal(expected.Length - 1, periods.Length);
			// Worked: expected[0] is 56 and expected[1] is 57, so the first line of the .txt file
			// must read 56 - 57 + 100 = 99; the file has one line fewer than the 220 samples.
			Assert.Equal(expected[0] - expected[1] + 100, double.Parse(periods[0]));
			// A capacity of 10 is far below the 220 saved values, yet the load is expected to
			// return all of them.
			IMultiAcqWaveform loaded = new MultiAcqWaveform(10);
			loaded.LoadFromCSVFile(csv, 100);
			Assert.Equal(expected, loaded.ResultWaveform);
			Assert.Equal(expected.Length, loaded.ActualSize);
			// an empty result saves no values
			new MultiAcqWaveform(10).OutputToCSVFile(csv, 100);
			Assert.Empty(File.ReadAllLines(csv));

			waveform.Reset(100);
			Assert.Equal(0, waveform.ActualSize);
			// a flat acquisition has no pulses, so no polarity is waited for
			double[] flat = Enumerable.Repeat(1.0, 100).ToArray();
			int flatUsed = -1;
			// Runs on a background thread with a 5-second join, so a hang while waiting for a
			// polarity fails the test instead of blocking the run.
			Thread flatRun = new Thread(() => flatUsed = waveform.ProcessAcquisition(flat, 0, flat.Length - 1)) { IsBackground = true };
			flatRun.Start();
			Assert.True(flatRun.Join(5000));
			Assert.Equal(0, flatUsed);
			// After Reset, a negative acquisition is accepted first and the result starts with its
			// block 1.
			Assert.Equal(55, waveform.ProcessAcquisition(negative, 0, negative.Length - 1));
			Assert.Equal(mSlice(negative, 55, 109), mSlice(waveform.ResultWaveform, 0, 54));
		}

		[Fact]
		public void SamplesBeforeTheFirstValidIndexAreNotUsed() {
			double[] samples = new double[160];
			// Indexes 0..9 stay zero and lie before the first valid index 10; from there, 10..59
			// are positive, 60..109 negative and 110..159 positive again.
			for (int i = 10; i < 160; i++) {
				samples[i] = (i < 60 || i >= 110) ? 1 : -1;
			}
			MultiAcqWaveform waveform = new MultiAcqWaveform(50);
			waveform.ProcessAcquisition(samples, 10, 159);
			// Only the 50 negative samples are expected, so nothing from before index 10 forms a
			// pulse.
			Assert.Equal(Enumerable.Repeat(-1.0, 50), mSlice(waveform.ResultWaveform, 0, waveform.ActualSize - 1));
		}

		[Fact]
		public void ManyAcquisitionsInSequenceTakeNoLongerEach() {
			double[] samples = new double[2000];
			for (int i = 0; i < samples.Length; i++) {
				// A period of 20 samples (10 positive, 10 negative) gives 100 pulses over 2000
				// samples, filling the capacity of 100 exactly.
				samples[i] = (i % 20 < 10) ? 1 : -1;
			}
			MultiAcqWaveform waveform = new MultiAcqWaveform(100);
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			for (int i = 0; i < 2000; i++) {
				waveform.Reset(100);
				Assert.Equal(100, waveform.ProcessAcquisition(samples, 0, samples.Length - 1));
			}
			// 2000 resets and runs must finish within 10 seconds in total, so repeated use does
			// not get slower each time.
			Assert.True(watch.Elapsed.TotalSeconds < 10, watch.Elapsed.ToString());
		}

		[Fact]
		public void LoadsPlainAndCommaLinesAndRefusesAFileWithoutNumbers() {
			string dir = Scopes.TempDir();
			// The header and blank lines are skipped; the comma file carries a time column before
			// the volts, and the third file holds no number at all.
			File.WriteAllText(Path.Combine(dir, "plain.csv"), "Volts\n\n1.5\n-2.25\n3\n");
			File.WriteAllText(Path.Combine(dir, "comma.csv"), "Time,Volts\n0.0,1.5\n0.1,-2.25\n0.2,3\n");
			File.WriteAllText(Path.Combine(dir, "text.csv"), "Volts\nnone\n");
			MultiAcqWaveform waveform = new MultiAcqWaveform(10);
			waveform.LoadFromCSVFile(Path.Combine(dir, "plain.csv"), 1);
			Assert.Equal(new[] { 1.5, -2.25, 3 }, waveform.ResultWaveform);
			waveform.LoadFromCSVFile(Path.Combine(dir, "comma.csv"), 1);
			Assert.Equal(new[] { 1.5, -2.25, 3 }, waveform.ResultWaveform);
			// A file with no numeric line throws a plain Exception with this message, and a
			// missing file throws FileNotFoundException.
			Exception thrown = Assert.Throws<Exception>(() => waveform.LoadFromCSVFile(Path.Combine(dir, "text.csv"), 1));
			Assert.Equal("No Numeric Data Found", thrown.Message);
			Assert.Throws<FileNotFoundException>(() => waveform.LoadFromCSVFile(Path.Combine(dir, "missing.csv"), 1));
		}
	}
}
