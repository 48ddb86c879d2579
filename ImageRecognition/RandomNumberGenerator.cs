namespace ImageRecognition
{
   // net48 lacks RandomNumberGenerator.GetInt32: this one member stands in for it (found before the using's type).
   internal static class RandomNumberGenerator
   {
      public static int GetInt32(int toExclusive)
      {
         var bytes = new byte[4];
         using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
         {
            rng.GetBytes(bytes);
         }
         return (int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)toExclusive);
      }
   }
}
