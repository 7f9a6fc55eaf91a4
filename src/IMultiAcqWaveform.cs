namespace RalroTra {
	/// <summary>
	/// A waveform built out of several acquisitions; see <see cref="MultiAcqWaveform"/>.
	/// </summary>
	public interface IMultiAcqWaveform {
		double[] ResultWaveform { get; }
		int ActualSize { get; }
		void Reset(int nNumRequiredPoints);
		int ProcessAcquisition(double[] acquisition, int nFirstValidIndex, int nLastValidIndex);
		void LoadFromCSVFile(string filename, double nominalPeriod);
		void OutputToCSVFile(string filename, double nominalPeriod);
	}
}
