using System.Security.Cryptography;

namespace ArCryptolib
{
	// Random bytes for key generation, taken from the system generator.

	public class Prng4145A : RandomNumberGenerator
	{
		private readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();

		public override void GetBytes(byte[] data)
		{
			rng.GetBytes(data);
		}
	}
}
