/*
 * Seeded 48-bit linear congruential generator whose NextInt draws integers in [0, n).
 */
namespace Peltafen.Common;

public struct JavaRandom(ulong seed)
{
	private const ulong multiplier = 0x5DEECE66D;
	private const ulong addend = 0xB;
	private const ulong mask = (1UL << 48) - 1;

	private ulong seed = (seed ^ multiplier) & mask;

	public int NextInt(int n)
	{
		if (n <= 0)
			throw new ArgumentException("n must be positive");

		// Powers of two take the top bits directly; for n = 8 that is the top 3 of the 31 bits.
		if ((n & -n) == n) // i.e., n is a power of 2
			return (int)(n * (long)Next(31) >> 31);

		int bits;
		int val;
		do
		{
			bits = (int)Next(31);
			val = bits % n;
		} while (bits - val + (n - 1) < 0);

		return val;
	}

	private uint Next(int bits)
	{
		seed = (seed * multiplier + addend) & mask;
		return (uint)(seed >> 48 - bits);
	}
}
