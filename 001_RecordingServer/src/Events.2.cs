using RecordingServerBase;

namespace RecordingServer
{
	public delegate void RecorderCountEventHandler(object sender, RecorderCountEventArgs e);
}
