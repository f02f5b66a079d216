/// <summary>
/// Rewrites key in place and returns that array. A linear congruential generator seeded from
/// data[0], data[2] and a byte mixed from key length and data[1] yields two bytes per step. Each
/// byte is XORed with data[1], the previous original byte plus 3, and a generator byte.
/// </summary>
internal static class PayloadDecoder
{
  public static byte[] DecodeBytes(byte[] data, byte[] key)
  {
    byte seedByte = data[1];
    int length = key.Length;
    byte previous = (byte)((length + 11) ^ (seedByte + 7));
    uint state = (data[0] | (uint)data[2] << 8) + ((uint)previous << 3);
    ushort random = 0;
    for (int index = 0; index < length; index++)
    {
      if ((index & 1) == 0)
      {
        state = state * 214013u + 2531011u;
        random = (ushort)(state >> 16);
      }
      byte randomByte = (byte)random;
      random >>= 8;
      byte current = key[index];
      key[index] = (byte)(current ^ seedByte ^ (previous + 3) ^ randomByte);
      previous = current;
    }
    return key;
  }
}
