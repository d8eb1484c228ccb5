namespace Peltafen.AvaloniaApp.ExtLib;

/// <summary>MT19937, the 32-bit Mersenne Twister (Matsumoto and Nishimura), as Bedrock's slime chunk rule uses it.</summary>
public class MersenneTwister
{
    private const int N = 624;
    private const int M = 397;
    private const uint MatrixA = 0x9908b0df;
    private const uint UpperMask = 0x80000000;
    private const uint LowerMask = 0x7fffffff;

    private readonly uint[] _mt = new uint[N];
    /// <summary>
    /// N + 1 means unseeded. The constructor always seeds, so this value never reaches
    /// genrand_int32.
    /// </summary>
    private int _mti = N + 1;

    public MersenneTwister()
    {
        // 5489 is the default seed of the MT19937 reference.
        init_genrand(5489);
    }

    public void init_genrand(uint s)
    {
        _mt[0] = s;
        // Each word derives from the one before it. unchecked keeps the wraparound modulo 2^32.
        // The loop ends with _mti = N, so the first draw regenerates the state.
        for (_mti = 1; _mti < N; _mti++)
            _mt[_mti] = unchecked(1812433253 * (_mt[_mti - 1] ^ (_mt[_mti - 1] >> 30)) + (uint)_mti);
    }

    public uint genrand_int32()
    {
        uint y;
        // All 624 words are regenerated together, once every 624 outputs.
        if (_mti >= N)
        {
            int kk;
            for (kk = 0; kk < N - M; kk++)
            {
                y = (_mt[kk] & UpperMask) | (_mt[kk + 1] & LowerMask);
                _mt[kk] = _mt[kk + M] ^ (y >> 1) ^ ((y & 1) * MatrixA);
            }

            // kk + (M - N) wraps back onto words that the first loop has already regenerated.
            for (; kk < N - 1; kk++)
            {
                y = (_mt[kk] & UpperMask) | (_mt[kk + 1] & LowerMask);
                _mt[kk] = _mt[kk + (M - N)] ^ (y >> 1) ^ ((y & 1) * MatrixA);
            }

            y = (_mt[N - 1] & UpperMask) | (_mt[0] & LowerMask);
            _mt[N - 1] = _mt[M - 1] ^ (y >> 1) ^ ((y & 1) * MatrixA);
            _mti = 0;
        }

        // Tempering: the shifts and masks must stay exactly as they are for the output to match
        // MT19937.
        y = _mt[_mti++];
        y ^= y >> 11;
        y ^= (y << 7) & 0x9d2c5680;
        y ^= (y << 15) & 0xefc60000;
        y ^= y >> 18;
        return y;
    }
}
