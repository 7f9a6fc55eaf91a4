/*
 * Builds one result waveform from several acquisitions by cutting each acquisition into pulses at
 * its zero crossings and appending them in strictly alternating polarity. Each ProcessAcquisition
 * call finds the crossings, turns long intervals into Pulse records queued by polarity, then
 * drains the queues into m_ResultWaveform until m_nNumRequiredPoints is reached or the needed
 * polarity runs out. Pulses not yet needed wait in the queues for later calls. The queues, the
 * result index and the expected polarity persist between calls, so Reset must run before a new
 * waveform is built. The result can also be saved to CSV or loaded from CSV through the nested
 * CsvDataReader.
 */
using System;
using System.IO;
using System.Collections;

namespace RalroTra {
	public class MultiAcqWaveform : IMultiAcqWaveform {
		//----------------------------------------------------------
		// pulses used in result waveform can only differ by this
		// amount in points
		//----------------------------------------------------------
		private const double N_MAX_PULSE_VARIATION = 0.34;

		//-------------------
		// output data
		//-------------------
		public double[] ResultWaveform {
			get {
				return m_ResultWaveform;
			}
		}
		/// <summary>
		/// Number of result slots filled so far; it can pass the required count, because the pulse
		/// that completes the result is copied whole while buffer room remains.
		/// </summary>
		public int ActualSize {
			get {
				return m_nCurrentResultIndex;
			}
		}

		//---------------
		// result data
		//---------------
		private double[] m_ResultWaveform;
		private int m_nNumRequiredPoints;
		private int m_nCurrentResultIndex;
		/// <summary>
		/// Polarity the next appended pulse must have; it stays Unknown until the first saved pulse
		/// sets it, then flips after every appended pulse.
		/// </summary>
		private PulsePolarity m_eNextNeededPolarity;
		private int m_nMinPointsUsedPerAcq;

		//--------------------
		// pulse detection
		//--------------------
		private Queue m_PositivePulses = new Queue();
		/// <summary>
		/// Both queues outlive a single acquisition, so pulses found but not yet needed are used by
		/// later ProcessAcquisition calls.
		/// </summary>
		private Queue m_NegativePulses = new Queue();

		//------------------
		// current acq data
		//------------------
		private double[] m_CurrentAcquisition;
		private int m_nFirstValidIndexCurrentAcq;
		private int m_nLastValidIndexCurrentAcq;
		private ArrayList m_ZeroCrossingsCurrentAcq = new ArrayList(100);

		public MultiAcqWaveform(int nNumRequiredPoints) {
			Initialize(nNumRequiredPoints);
		}

		public void Reset(int nNumRequiredPoints) {
			Initialize(nNumRequiredPoints);
		}

		/// <summary>
		/// Returns the number of acquisition points appended by this call, counted as the full
		/// lengths of the pulses taken; it is zero when the needed polarity has no queued pulse.
		/// </summary>
		public int ProcessAcquisition(double[] acquisition, int nFirstValidIndex, int nLastValidIndex) {
			m_CurrentAcquisition = acquisition;
			m_nFirstValidIndexCurrentAcq = nFirstValidIndex;
			m_nLastValidIndexCurrentAcq = nLastValidIndex;

			int nLastZeroCrossingIndex = LocateZeroCrossings();
			ExtractPulses(nLastZeroCrossingIndex);

			int nPointsUsed = ProcesSavedPulses();
			return nPointsUsed;
		}

		private void Initialize(int nNumRequiredPoints) {
			m_nNumRequiredPoints = nNumRequiredPoints;
			// Sized at 1.5 times the requirement so the final pulse, which starts before the
			// requirement is met, can run past it; for 1000 required points the buffer holds 1500,
			// and any pulse tail beyond that is dropped.
			m_ResultWaveform = new double[(int)(1.5 * m_nNumRequiredPoints)];
			m_nCurrentResultIndex = 0;
			m_eNextNeededPolarity = PulsePolarity.Unknown;
			m_nMinPointsUsedPerAcq = 0;

			m_PositivePulses.Clear();
			m_NegativePulses.Clear();
		}

		public void LoadFromCSVFile(string filename, double nominalPeriod) {
			using (StreamReader sr = new StreamReader(Utils.GetFile(filename)))
			{
				ArrayList values = new ArrayList();

				// get values
				CsvDataReader dataReader = new CsvDataReader( sr );
				double val = 0;
				while (dataReader.NextValue(ref val)) {
					values.Add(val);
				}

				// update variables
				m_ResultWaveform = (double[])values.ToArray(typeof(double));
				// The loaded data counts as a finished result, since the required count and the
				// filled count both become the number of values read.
				m_nCurrentResultIndex = m_nNumRequiredPoints = m_ResultWaveform.Length;
			}
		}

		/// <summary>
		/// Writes each result value to the CSV file and, for every value after the first, a period
		/// to a .txt file with the same name, computed as previous minus current plus
		/// nominalPeriod; for previous 1.5, current 1.2 and nominal 100 the period is 100.3.
		/// </summary>
		public void OutputToCSVFile(string filename, double nominalPeriod) {
			string resultFilenameNoPath = string.Empty;
			try {
				resultFilenameNoPath = Utils.GetFile(filename);
			} catch (Exception) {}
			if(resultFilenameNoPath == string.Empty) {
				resultFilenameNoPath = filename;
			}

			int nIndex = 0;
			using (StreamWriter stmCSVOutput = new StreamWriter(filename))
			using (StreamWriter stmTXTPeriod = new StreamWriter(Path.ChangeExtension(filename, "txt"))) {
				bool skipFirstPoint = true;
				double dPrevious = 0;
				foreach(double current in m_ResultWaveform) {
					if (nIndex >= ActualSize) {
						break;
					}
					if (skipFirstPoint) {
						skipFirstPoint = false;
					} else {
						double period = dPrevious - current + nominalPeriod;

						stmTXTPeriod.WriteLine(period);
					}
					dPrevious = current;

					stmCSVOutput.WriteLine(current);
					nIndex++;
				}
			}
		}

		//--------------------------------------------------------------------
		// parse the acquisition for zero-crossings
		//
		// return value is the last index of the m_ZeroCrossings array
		//--------------------------------------------------------------------
		private int LocateZeroCrossings() {
			// A crossing is recorded at the first sample of a new sign or at any exact zero; for
			// samples 3, 1, -2, -4, 0, 5 the crossings are at indexes 2 and 4. The list holds
			// this acquisition's crossings alone, as many as the returned count.
			int nZeroCrossingIndex = 0;
			m_ZeroCrossingsCurrentAcq.Clear();
			
			if (m_CurrentAcquisition[m_nFirstValidIndexCurrentAcq] == 0) {
				m_ZeroCrossingsCurrentAcq.Insert(nZeroCrossingIndex++, m_nFirstValidIndexCurrentAcq);
			}

			for (int i = m_nFirstValidIndexCurrentAcq + 1; i <= m_nLastValidIndexCurrentAcq; i++) {
				if (m_CurrentAcquisition[i] > 0 && m_CurrentAcquisition[i - 1] < 0) {
					m_ZeroCrossingsCurrentAcq.Insert(nZeroCrossingIndex++, i);
				} else if (m_CurrentAcquisition[i] < 0 && m_CurrentAcquisition[i - 1] > 0) {
					m_ZeroCrossingsCurrentAcq.Insert(nZeroCrossingIndex++, i);
				} else if(m_CurrentAcquisition[i] == 0) {
					m_ZeroCrossingsCurrentAcq.Insert(nZeroCrossingIndex++, i);
				}
			}

			return nZeroCrossingIndex;
		}

		//------------------------------------------------------------------------
		// find pulses in the acquisition and put them in the appropriate queue
		//------------------------------------------------------------------------
		private void ExtractPulses(int nLastZeroCrossingIndex) {
			ArrayList intervals = new ArrayList(Math.Max(m_ZeroCrossingsCurrentAcq.Count - 1, 0));

			//---------------------------------------------------------
			// pulses are the intervals between the zero-crossings
			//---------------------------------------------------------
			int nInsertIndex = 0;
			int nMaxInterval = 0;
			// Interval i spans crossing i to crossing i+1, so n crossings give n-1 intervals, and
			// nInsertIndex ends equal to that number.
			for (int i = 0; i < nLastZeroCrossingIndex - 1; i++) {
				int nPulseWidth = (int)m_ZeroCrossingsCurrentAcq[i+1] - (int)m_ZeroCrossingsCurrentAcq[i];
				intervals.Insert(nInsertIndex++, nPulseWidth);

				if (nPulseWidth > nMaxInterval) {
					nMaxInterval = nPulseWidth;
				}
			}

			// Worked case: crossings 10, 60, 65, 115 give intervals 50, 5, 50 and a cutoff of
			// (int)(50 * 0.34) = 17. The 5-point interval is a gap, so the pulses 10..64 and
			// 65..114 are extracted, each running from its opening crossing to just before the
			// next long interval.
			int nMinPulsePoints = (int)(nMaxInterval * N_MAX_PULSE_VARIATION);
			//-------------------------------------------------
			// the intervals should be pulse and pulse + gap.
			// the gaps are a lot shorter than the pulses
			//-------------------------------------------------
			int nLastZeroCross = -1;
			int nNextZeroCross = -1;
			bool bIsStartOfPulse = true;
			for (int i = 0; i < nLastZeroCrossingIndex; i++) {
				if (bIsStartOfPulse) {
					// The first long interval opens the first pulse; crossings before it,
					// including short gaps at the start of the acquisition, are skipped.
					if (i < nInsertIndex && (int)intervals[i] > nMinPulsePoints) {
						nLastZeroCross = (int)m_ZeroCrossingsCurrentAcq[i];
						bIsStartOfPulse = false;
					}
				} else if(i < nInsertIndex) {
					if ((int)intervals[i] > nMinPulsePoints) {
						nNextZeroCross = (int)m_ZeroCrossingsCurrentAcq[i] - 1;
						ExtractPulse(nLastZeroCross, nNextZeroCross);
						nLastZeroCross = (int)m_ZeroCrossingsCurrentAcq[i];
					}
				} else {
					// Reached only for the last crossing, which has no interval after it; it
					// closes the pulse that is still open.
					nNextZeroCross = (int)m_ZeroCrossingsCurrentAcq[i] - 1;
					ExtractPulse(nLastZeroCross, nNextZeroCross);
				}
			}
		}

		private void ExtractPulse(int nStartOfPulseIndex, int nEndOfPulseIndex) {
			// Polarity comes from the sign of the middle sample; for 10..64 that is index 37, and
			// a zero there counts as Negative.
			int nMidPulse = nStartOfPulseIndex + (nEndOfPulseIndex - nStartOfPulseIndex)/2;

			double d = m_CurrentAcquisition[nMidPulse];
			PulsePolarity ePolarity = (d > 0) ? PulsePolarity.Positive : PulsePolarity.Negative;
			SavePulse(new Pulse(ePolarity, m_CurrentAcquisition, nStartOfPulseIndex, nEndOfPulseIndex));
		}

		/// <summary>
		/// Holds a reference to the acquisition array, not a copy, so refilling the same array
		/// before a queued pulse is drained changes that pulse's samples.
		/// </summary>
		private struct Pulse {
			private PulsePolarity m_ePolarity;
			private double[] m_Acquisition;
			private int m_nStartingIndex;
			private int m_nEndingIndex;

			public PulsePolarity Polarity {
				get {
					return m_ePolarity;
				}
			}

			public double[] Acquisition {
				get {
					return m_Acquisition;
				}
			}

			public int StartingIndex {
				get {
					return m_nStartingIndex;
				}
			}

			public int EndingIndex {
				get {
					return m_nEndingIndex;
				}
			}
			internal Pulse(PulsePolarity ePolarity, double[] acquisition, int nStartingIndex, int nEndingIndex) {
				m_ePolarity = ePolarity;
				m_Acquisition = acquisition;
				m_nStartingIndex = nStartingIndex;
				m_nEndingIndex = nEndingIndex;
			}
		};

		//-----------------------
		// pulse handling
		//-----------------------
		private enum PulsePolarity {
			Unknown,
			Positive,
			Negative
		};
		private void SavePulse(Pulse p) {
			// The first pulse saved after Initialize decides which polarity the result starts
			// with.
			if (m_eNextNeededPolarity == PulsePolarity.Unknown) {
				m_eNextNeededPolarity = p.Polarity;
			}

			//---------------------------------------------------------------------------------
			// don't keep too many pulses handy -- we don't want to have to iterate through
			// all of them to determine their polarity
			//
			// base how many we keep on how many are left and what the min length of each pulse is
			//---------------------------------------------------------------------------------
			int nMaxPulsesSaved = 100;
			if (m_nMinPointsUsedPerAcq > 0) {
				int nPointsLeft = m_nNumRequiredPoints - m_nCurrentResultIndex;
				int nPulsesLeft = nPointsLeft / m_nMinPointsUsedPerAcq;
				nMaxPulsesSaved = nPulsesLeft / 2;
			}

			switch (p.Polarity) {
				case PulsePolarity.Positive:
					// A pulse beyond the cap for its polarity is dropped, not queued.
					if (m_PositivePulses.Count < nMaxPulsesSaved) {
						m_PositivePulses.Enqueue(p);
					}
					break;

				case PulsePolarity.Negative:
					if (m_NegativePulses.Count < nMaxPulsesSaved) {
						m_NegativePulses.Enqueue(p);
					}
					break;
			}
		}

		private int ProcesSavedPulses() {
			int nPointsUsed = 0;
			bool bReadyToUsePulses = true;
			// Alternates between the two queues and stops when the result is full, the queue for
			// the needed polarity is empty, or no saved pulse has set that polarity yet.
			while (!IsResultWaveformFinished() && bReadyToUsePulses) {
				switch (m_eNextNeededPolarity) {
					case PulsePolarity.Positive:
						if (m_PositivePulses.Count > 0) {
							nPointsUsed += ProcessSavedPulse((Pulse)m_PositivePulses.Dequeue());
						} else {
							bReadyToUsePulses = false;
						}
						break;
					case PulsePolarity.Negative:
						if (m_NegativePulses.Count > 0) {
							nPointsUsed += ProcessSavedPulse((Pulse)m_NegativePulses.Dequeue());
						} else {
							bReadyToUsePulses = false;
						}
						break;
					default:
						bReadyToUsePulses = false;
						break;
				}
			}
			return nPointsUsed;
		}

		private int ProcessSavedPulse(Pulse p) {
			// Copying stops at the end of the buffer even in the middle of a pulse, but the
			// returned count is always the whole pulse length.
			for (int i = p.StartingIndex; i <= p.EndingIndex && m_nCurrentResultIndex < m_ResultWaveform.Length; i++) {
				m_ResultWaveform[m_nCurrentResultIndex++] = p.Acquisition[i];
			}

			switch (p.Polarity) {
				case PulsePolarity.Positive:
					m_eNextNeededPolarity = PulsePolarity.Negative;
					break;
				case PulsePolarity.Negative:
					m_eNextNeededPolarity = PulsePolarity.Positive;
					break;
			}

			int nPointsUsed = p.EndingIndex - p.StartingIndex + 1;
			if (nPointsUsed < m_nMinPointsUsedPerAcq) {
				m_nMinPointsUsedPerAcq = nPointsUsed;
			}
			return nPointsUsed;
		}

		private bool IsResultWaveformFinished() {
			return (m_nCurrentResultIndex >= m_nNumRequiredPoints);
		}

		//====================================================
		// Parses CSV Files
		// This class is used by the CSV parsing above.
		// It must be included or wherever you copy the code
		// above.
		//
		// This version is modified to have a NextValue
		// method that uses a ref parameter instead of
		// returning a string
		//====================================================
		private class CsvDataReader {
			/// <summary>
			/// Reads one number per line: mReadHeader buffers the first two lines that start with a
			/// sign, digit or point and decides the format, then each NextValue call returns the
			/// buffered lines first and reads the stream after them.
			/// </summary>
			private StreamReader mStreamReader;
			private bool mHasCommas;
			private static string[] sFields;
			private bool mEndOfFile = false;
			private bool mFirstTime = true;

			// used to read first 2 lines, then pass to NextValue
			private Queue mFirstLines = new Queue(2);

			private string mNumericTest = "-+0123456789.";

			public CsvDataReader(StreamReader sr) {
				mStreamReader = sr;
			}

			private void mReadHeader() {
				string sIn;
				while (true) {
					sIn = mStreamReader.ReadLine();
					// end of file
					if (sIn== null) {
						mEndOfFile = true;
						// A stream with fewer than two such numeric lines throws instead of
						// returning no values.
						throw new Exception("No Numeric Data Found");
					}

					// ignore blank lines
					if (sIn== String.Empty) continue;

					// first two lines should be data
					if(this.mNumericTest.IndexOf(sIn.Substring(0, 1)) == -1) continue;

					mFirstLines.Enqueue(sIn);

					if (this.mFirstLines.Count == 2) break;
				}

				// look for commas
				string[] sArr = ((string)this.mFirstLines.Peek()).Split(new Char[] {','});
				// Comma mode is decided from the first data line only and applies to every later
				// line.
				mHasCommas = (sArr.Length > 1);
			}
		    
			private bool mParseNextValue(ref double outVal)  {
				string sIn;

				if (mFirstLines.Count > 0) {
					sIn = (string)mFirstLines.Dequeue();
				} else {
					sIn = mStreamReader.ReadLine();

					// end of file
					if (sIn == null) {
						return false;
					}
				}

				// In comma mode the second field is the value, so "0.5,1.25" gives 1.25. Lines
				// after the first two are not filtered, so a blank or text line makes double.Parse
				// throw.
				if (mHasCommas) {
					sFields = sIn.Split(new Char[] {','});
					outVal = double.Parse(sFields[1]);
				} else {
					outVal = double.Parse(sIn);
				}

				return true;
			}

			// added to remove heap allocations when parsing
			public bool NextValue(ref double outVal) {
				// do header on first time through
				if (mFirstTime) {
					mFirstTime = false;
					mReadHeader();
				}

				// and parse
				return mParseNextValue(ref outVal);
			}
		    
			public bool EndOfFile {
				get {
					return this.mEndOfFile;
				}
			}
		}
	}
}
