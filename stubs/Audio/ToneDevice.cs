// Stand-in for the radio's microphone and speaker (RadioAudio.Device): not a sound card.
// The microphone yields a 440 Hz test tone in RadioAudio's PCM (16-bit mono) every 100 ms until it is
// closed; the speaker plays nothing and counts the blocks and bytes it is given. Compiled into the tests.
namespace SelectOR
{
    public sealed class ToneDevice : IRadioDevice
    {
        int _blocks, _bytes;
        public int Blocks => _blocks;
        public int Bytes => _bytes;
        /// <summary>The last block played.</summary>
        public byte[] Last { get; private set; }

        public IDisposable Capture(string mic, Action<byte[]> block)
        {
            long n = 0;
            return new System.Threading.Timer(_ =>
            {
                var b = new byte[RadioAudio.Block];
                for (int i = 0; i < b.Length / 2; i++, n++)
                {
                    short s = (short)(8000 * Math.Sin(2 * Math.PI * 440 * n / RadioAudio.Rate));
                    b[2 * i] = (byte)s; b[2 * i + 1] = (byte)(s >> 8);
                }
                block(b);
            }, null, 0, 100);
        }

        public void Play(string output, byte[] pcm)
        {
            Interlocked.Increment(ref _blocks);
            Interlocked.Add(ref _bytes, pcm.Length);
            Last = pcm;
        }
    }
}
