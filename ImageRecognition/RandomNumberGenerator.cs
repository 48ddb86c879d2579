namespace ImageRecognition
{
   // net48's System.Security.Cryptography.RandomNumberGenerator has no GetInt32; this class in the component's own
   // namespace supplies that one member, and name lookup finds it before the imported type.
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
