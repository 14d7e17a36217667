/*
 * Implements a byte-wise stream cipher keyed by a password. Three 32-bit keys are seeded from the
 * CRC of the UTF-8 password and two fixed constants. Each byte is XORed with a keystream byte
 * derived from key2, and then all keys are advanced using the plaintext byte. Keys persist between
 * calls, so one instance handles one stream in order, and Reset starts it over.
 */
using System;
using System.Text;

namespace Utils.Compression;

public class GammaEncryption {
	private uint key0;
	private uint key1;
	private uint key2;

	public GammaEncryption(string password) {
		Reset(password);
	}

	public void Encrypt(byte[] buffer) {
		for (int i = 0; i < buffer.Length; i++) {
			var temp = buffer[i];
			buffer[i] ^= CryptByte();
			UpdateKeys(temp);
		}
	}

	public void Decrypt(byte[] buffer) {
		for (int i = 0; i < buffer.Length; i++) {
			// The decrypted byte is the plaintext, so the keys advance exactly as they did in
			// Encrypt.
			UpdateKeys((buffer[i] ^= CryptByte()));
		}
	}

	public void Reset(string password) {
		key0 = Utils.Compression.CRC.CRCUpdate(0, Encoding.UTF8.GetBytes(password));
		key1 = 591751049;
		key2 = 878082192;
	}

	private byte CryptByte() {
		UInt16 temp = (UInt16)(key2 | 2);
		return (byte)((temp * (uint)(temp ^ 1)) >> 8);
	}

	private void UpdateKeys(byte val) {
		key0 = Utils.Compression.CRC.CRCByte(key0, val);
		key1 += (byte)key0;
		key1 = key1 * 134775813 + 1;
		key2 = Utils.Compression.CRC.CRCByte(key2, (byte)(key1 >> 24));
	}
}
